/*
 * The main window of a WPF game launcher, which first replaces its own executable during a
 * self-update and then drives the update and launch screen. When the running file is named
 * "new.<name>", the constructor copies itself over "<name>", starts that copy elevated and shuts
 * down. Otherwise it deletes any leftover "new.<name>" and builds the window, binding the status
 * controls to the shared Download.Instance object. It then chooses a UI language, applies
 * visibility through RefreshUI, and begins an update or a status refresh. The buttons mostly clear
 * Download.Instance.Autostart and then hand work to Download.Instance, except the language, link
 * and start buttons.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;

namespace GameUpdater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Order matters here: the self-update branch runs before InitializeComponent, so a copy
        /// that is only replacing the executable never builds its controls or touches the download
        /// state.
        /// </summary>
        public MainWindow()
        {
            // CodeBase is a file URI. Only its last segment is kept, so exe is a bare file name
            // such as "new.Updater.exe", and the file calls below resolve it against the current
            // directory, which is therefore set to the executable's folder first.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            String exe = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);

            // The file name decides the role of this process. A name starting with "new." marks a
            // freshly downloaded updater that must install itself under the plain name.
            if (exe.StartsWith("new."))
            {
                // Replace removes every occurrence of "new.", not just the prefix; for
                // "new.Updater.exe" the target becomes "Updater.exe".
                String newName = exe.Replace("new.", "");
                // Repeats until the target file is gone. A delete that throws, such as on a file
                // still in use, is ignored and tried again, so File.Copy below never meets an
                // existing target.
                while (File.Exists(newName))
                {
                    try
                    {
                        File.Delete(newName);
                    }
                    catch (Exception)
                    {
                    }
                }
                // File.Copy is called without overwrite, which is why the target has to be deleted
                // first.
                File.Copy(exe, newName);
                // An absolute path is built for the process start, because the shell resolves
                // FileName on its own, separately from the current directory used by the file
                // calls above.
                string exeName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, newName);
                // The "runas" verb asks Windows for elevation and is only honoured when
                // UseShellExecute is set. Declining it leaves the copied file for the next start.
                try
                {
                    Process.Start(new ProcessStartInfo { Verb = "runas", FileName = exeName, UseShellExecute = true });
                }
                catch (Win32Exception)
                {
                }
                // Shutdown only requests the end of the application, so return is needed to keep
                // the rest of the constructor from running in this copy.
                Application.Current.Shutdown();
                return;
            }
            else
            {
                // Running under the plain name: the "new." copy that started this process is no
                // longer needed. It is removed with the same retry loop, since it may still be
                // locked while that process exits.
                while (File.Exists("new." + exe))
                {
                    try
                    {
                        File.Delete("new." + exe);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Creates the named XAML controls, which must exist before the DataContext assignments
            // below.
            InitializeComponent();

            try
            {
                // Setting the window as its own DataContext lets the XAML bind to Title1.
                this.DataContext = this;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            try
            {
                // Each of these controls is bound to the Download.Instance singleton, so its
                // bindings follow the download state rather than the window. A failure is shown in
                // a message box and does not stop startup.
                anim.DataContext = Download.Instance;
                Progress1.DataContext = Download.Instance;
                Progress2.DataContext = Download.Instance;
                StatusLogin.DataContext = Download.Instance;
                StatusGame.DataContext = Download.Instance;
                Online.DataContext = Download.Instance;
                buttonCancel_eng.DataContext = Download.Instance;
                buttonCheck_eng.DataContext = Download.Instance;
                buttonFullCheck_eng.DataContext = Download.Instance;
                buttonOtherCheck_eng.DataContext = Download.Instance;
                buttonOtherCheck_rus.DataContext = Download.Instance;
                buttonStart_eng.DataContext = Download.Instance;
                buttonCancel_rus.DataContext = Download.Instance;
                buttonCheck_rus.DataContext = Download.Instance;
                buttonFullCheck_rus.DataContext = Download.Instance;
                buttonStart_rus.DataContext = Download.Instance;
                Label.DataContext = Download.Instance;
                label_percent1.DataContext = Download.Instance;
                label_percent2.DataContext = Download.Instance;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            // Language priority: the Language key in the updater config, then the UI culture when
            // auto-detection is enabled, then Globals.defaultRussian. SetRUS and SetENG receive
            // false only when the choice came from the config file.
            if (Globals.useLanguage)
            {
                // The value is lower-cased and matched by substring, so "Russian" or "RUSSIAN"
                // both select Russian. A missing key yields "null", which matches neither and
                // falls through to the next rule.
                String lang = IniFiles.GetValue("L2Updater", "Language", "null", IniFiles.GetUpdaterConfigName()).ToLower();
                if (lang.Contains("russian"))
                    UILanguage.SetRUS(false);
                else
                if (lang.Contains("english"))
                    UILanguage.SetENG(false);
                else
                if (Globals.useAutoLanguage)
                {

                    // The culture name is compared exactly, so only "ru-RU" selects Russian;
                    // "ru-UA" or "en-US" select English.
                    if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "ru-RU")
                        UILanguage.SetRUS(true);
                    else
                        UILanguage.SetENG(true);
                }
                else
                    if (Globals.defaultRussian)
                        UILanguage.SetRUS(true);
                    else
                        UILanguage.SetENG(true);
            }
            else
                if (Globals.defaultRussian)
                    UILanguage.SetRUS(true);
                    else
                        UILanguage.SetENG(true);

            // Runs after the language is chosen, because the visibility of the paired controls
            // depends on it.
            RefreshUI();

            if (Globals.linkCreate)
            {
                // FirstRun defaults to true, so a missing key counts as a first run. It is written
                // back as false before the prompt, so the question is asked once whatever the
                // answer.
                if (IniFiles.GetValue("L2Updater", "FirstRun", true, IniFiles.GetUpdaterConfigName()) == true)
                {
                    IniFiles.SetValue("L2Updater", "FirstRun", false, IniFiles.GetUpdaterConfigName());
                    // The prompt text is looked up by index 12 in the current language, which is
                    // why this runs after the language is set.
                    if (MessageBox.Show(UILanguage.GetVariable(12), Globals.updaterName, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.Yes)
                    {
                        CreateDesktopShortcut();
                    }
                }
            }

            // Either starts an update immediately or only refreshes the displayed state and waits
            // for a button.
            if (Globals.useAutoUpdateOnStart)
                Download.Instance.StartUpdateSystem();
            else
                Download.Instance.Refresh();

        }

        /// <summary>
        /// Read by the XAML through the DataContext set to this window in the constructor.
        /// </summary>
        public string Title1
        {
            get { return Globals.updaterName; }   
        }

        /// <summary>
        /// Uses the Windows Script Host COM object to write a .lnk named after Globals.updaterName
        /// on the desktop. The target is the running assembly. The working directory is the current
        /// directory, which the constructor set to the executable's folder.
        /// </summary>
        private void CreateDesktopShortcut()   
        {
            var shell = new IWshRuntimeLibrary.WshShell();
            var shortcutAddress = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + String.Format(@"\{0}.lnk", Globals.updaterName);
            var shortcut = shell.CreateShortcut(shortcutAddress) as IWshRuntimeLibrary.IWshShortcut;

            // The "as" cast gives null when the returned object is not an IWshShortcut, and then
            // nothing is saved.
            if (shortcut != null)
            {
                shortcut.Arguments = "";
                shortcut.TargetPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // In Windows Script Host, a window style of 1 opens the target in a normal window.
                shortcut.WindowStyle = 1;
                shortcut.Description = Globals.updaterName;
                shortcut.WorkingDirectory = Environment.CurrentDirectory;
                shortcut.Save();
            }
        }


        /// <summary>
        /// Reapplies text and visibility after a language or setting change. Visibility is set in
        /// code rather than bound, so every caller that changes the language must call this again.
        /// </summary>
        public void RefreshUI()
        {
            // Lets Download.Instance rebuild its status text for the current language before the
            // labels are updated.
            Download.Instance.reloadStatus();
            
            progress1Label.Content =UILanguage.GetVariable(10);
            progress2Label.Content = UILanguage.GetVariable(11);

            // Each English control has a Russian twin. isEngUI and isRusUI supply the Visibility
            // for each half of the pair, so only one language's set is shown.
            buttonCancel_eng.Visibility = UILanguage.isEngUI();
            buttonCheck_eng.Visibility = UILanguage.isEngUI();
            
            buttonStart_eng.Visibility = UILanguage.isEngUI();
            loginText_eng.Visibility = UILanguage.isEngUI();
            gameText_eng.Visibility = UILanguage.isEngUI();
            // The online, login and game texts set here are set again in the feature blocks at the
            // end. Those later blocks decide, so a disabled feature stays hidden whatever the
            // language.
            onlineText_eng.Visibility = UILanguage.isEngUI();
            
            buttonCancel_rus.Visibility = UILanguage.isRusUI();
            buttonCheck_rus.Visibility = UILanguage.isRusUI();
            buttonStart_rus.Visibility = UILanguage.isRusUI();
            loginText_rus.Visibility = UILanguage.isRusUI();
            gameText_rus.Visibility = UILanguage.isRusUI();
            onlineText_rus.Visibility = UILanguage.isRusUI();

            // Hidden rather than Collapsed keeps the layout space, so other controls do not move
            // when a feature is turned off.
            if (Globals.showPercent)
            {
                label_percent1.Visibility = Visibility.Visible;
                label_percent2.Visibility = Visibility.Visible;
            }
            else
            {
                label_percent1.Visibility = Visibility.Hidden;
                label_percent2.Visibility = Visibility.Hidden;
            }

            if (Globals.useAnimation)
                anim.Visibility = Visibility.Visible;
            else
                anim.Visibility = Visibility.Hidden;


            if (Globals.useFullUpdate)
            {
                buttonFullCheck_eng.Visibility = UILanguage.isEngUI();
                buttonFullCheck_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                buttonFullCheck_eng.Visibility = Visibility.Hidden;
                buttonFullCheck_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.useOtherUpdate)
            {
                buttonOtherCheck_eng.Visibility = UILanguage.isEngUI();
                buttonOtherCheck_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                buttonOtherCheck_eng.Visibility = Visibility.Hidden;
                buttonOtherCheck_rus.Visibility = Visibility.Hidden;
            }

            // With Russian active, langRU_a and langEN are shown; with English active, langRU and
            // langEN_a are shown. With language switching off, all four are hidden.
            if (Globals.useLanguage)
            {
                langRU_a.Visibility = UILanguage.isRusUI();
                langRU.Visibility = UILanguage.isEngUI();
                langEN_a.Visibility = UILanguage.isEngUI();
                langEN.Visibility = UILanguage.isRusUI();
            }
            else
            {
                langEN.Visibility = Visibility.Hidden;
                langEN_a.Visibility = Visibility.Hidden;
                langRU.Visibility = Visibility.Hidden;
                langRU_a.Visibility = Visibility.Hidden;
            }

            // Each extra link button appears only when its URL is set. The pattern repeats for
            // addURL0 to addURL9, each paired with its own click handler below.
            if (Globals.addURL0!="")
            {
                addButton0_eng.Visibility = UILanguage.isEngUI();
                addButton0_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton0_eng.Visibility = Visibility.Hidden;
                addButton0_rus.Visibility = Visibility.Hidden;
            }
            
            if (Globals.addURL1 != "")
            {
                addButton1_eng.Visibility = UILanguage.isEngUI();
                addButton1_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton1_eng.Visibility = Visibility.Hidden;
                addButton1_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL2 != "")
            {
                addButton2_eng.Visibility = UILanguage.isEngUI();
                addButton2_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton2_eng.Visibility = Visibility.Hidden;
                addButton2_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL3 != "")
            {
                addButton3_eng.Visibility = UILanguage.isEngUI();
                addButton3_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton3_eng.Visibility = Visibility.Hidden;
                addButton3_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL4 != "")
            {
                addButton4_eng.Visibility = UILanguage.isEngUI();
                addButton4_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton4_eng.Visibility = Visibility.Hidden;
                addButton4_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL5 != "")
            {
                addButton5_eng.Visibility = UILanguage.isEngUI();
                addButton5_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton5_eng.Visibility = Visibility.Hidden;
                addButton5_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL6 != "")
            {
                addButton6_eng.Visibility = UILanguage.isEngUI();
                addButton6_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton6_eng.Visibility = Visibility.Hidden;
                addButton6_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL7 != "")
            {
                addButton7_eng.Visibility = UILanguage.isEngUI();
                addButton7_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton7_eng.Visibility = Visibility.Hidden;
                addButton7_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL8 != "")
            {
                addButton8_eng.Visibility = UILanguage.isEngUI();
                addButton8_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton8_eng.Visibility = Visibility.Hidden;
                addButton8_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.addURL9 != "")
            {
                addButton9_eng.Visibility = UILanguage.isEngUI();
                addButton9_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                addButton9_eng.Visibility = Visibility.Hidden;
                addButton9_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.useOnline)
            {
                Online.Visibility = Visibility.Visible;
                onlineText_eng.Visibility = UILanguage.isEngUI();
                onlineText_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                Online.Visibility = Visibility.Hidden;
                onlineText_eng.Visibility = Visibility.Hidden;
                onlineText_rus.Visibility = Visibility.Hidden;
            }
            if (Globals.useLoginStatus)
            {
                StatusLogin.Visibility = Visibility.Visible;
                loginText_eng.Visibility = UILanguage.isEngUI();
                loginText_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                StatusLogin.Visibility = Visibility.Hidden;
                loginText_eng.Visibility = Visibility.Hidden;
                loginText_rus.Visibility = Visibility.Hidden;
            }

            if (Globals.useGameStatus)
            {
                StatusGame.Visibility = Visibility.Visible;
                gameText_eng.Visibility = UILanguage.isEngUI();
                gameText_rus.Visibility = UILanguage.isRusUI();
            }
            else
            {
                StatusGame.Visibility = Visibility.Hidden;
                gameText_eng.Visibility = Visibility.Hidden;
                gameText_rus.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds the path from the base directory, the system folder for the current language and
        /// the game executable. For example, with Russian active it uses systemPathRUS. It starts
        /// the game in that folder with elevation requested. A declined elevation or a missing file
        /// throws Win32Exception to the caller.
        /// </summary>
        public static void StartGame()
        {
            string exeName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG, Globals.gameEXE);
            string gamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG);
            Process.Start(new ProcessStartInfo { WorkingDirectory = gamePath, Verb = "runas", FileName = exeName, UseShellExecute = true });
        }

        /// <summary>
        /// Lets the window be dragged by pressing the left button on any area that reaches this
        /// handler.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Autostart is cleared so a running update does not start the game on its own after the
        /// user has chosen to.
        /// </summary>
        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Autostart = false;
            if (Globals.useSingleFolder)
            {
                // With a single game folder shared by both languages, the launcher's language is
                // written into localization.ini under LanguageSet so the game starts in the same
                // language.
                string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG, "localization.ini");
                IniFiles.SetValue("LanguageSet", "Language", UILanguage.isRUS() ? Globals.rusForIni : Globals.engForIni, filename);
            }
            try
            {
                StartGame();
            }
            catch (Win32Exception)
            {
                // Declined elevation or a missing game file: the launcher stays open.
                return;
            }
            // Reached only when the game process was started, so a failed launch keeps the
            // launcher open.
            Application.Current.Shutdown();
        }

        private void ButtonHide_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Sets the Cancel flag before stopping the download, then blocks the UI thread for 100 ms
        /// before shutting down.
        /// </summary>
        public void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Cancel = true;
            Download.Instance.stopDownload();
            Thread.Sleep(100);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The check, full check and other check handlers share one pattern: clear Autostart, then
        /// start the matching update mode on Download.Instance.
        /// </summary>
        private void ButtonCheck_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Autostart = false;
            Download.Instance.StartUpdateSystem();
        }

        private void ButtonFullCheck_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Autostart = false;
            Download.Instance.StartUpdateSystemFull();
        }

        private void ButtonOtherCheck_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Autostart = false;
            Download.Instance.StartUpdateOther();
        }

        /// <summary>
        /// Unlike Exit, Cancel keeps the window open and resets the status label through
        /// statusLabel with index 1.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Download.Instance.Autostart = false;
            Download.Instance.Cancel = true;
            Download.Instance.stopDownload();
            Download.Instance.statusLabel(1);
        }

        private void addButton0_Click(object sender, RoutedEventArgs e)
        {
            // Passing the configured string to Process.Start hands it to the shell, which opens it
            // with its default handler, for example a browser for a web address.
            System.Diagnostics.Process.Start(Globals.addURL0);
        }

        private void addButton1_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL1);
        }

        private void addButton2_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL2);
        }

        private void addButton3_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL3);
        }

        private void addButton4_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL4);
        }

        private void addButton5_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL5);
        }

        private void addButton6_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL6);
        }

        private void addButton7_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL7);
        }

        private void addButton8_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL8);
        }

        private void addButton9_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Globals.addURL9);
        }

        /// <summary>
        /// Switching language must be followed by RefreshUI, because the paired controls do not
        /// follow the language on their own.
        /// </summary>
        private void langRU_Click(object sender, RoutedEventArgs e)
        {
            UILanguage.SetRUS(true);
            RefreshUI();
        }

        private void langEN_Click(object sender, RoutedEventArgs e)
        {
            UILanguage.SetENG(true);
            RefreshUI();
        }
    }
}
