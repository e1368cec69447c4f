/*
 * Runs a game client updater as one shared instance whose bindable properties report progress,
 * status text, server state and which buttons are enabled. Each Start method runs a background
 * worker that fetches an XML manifest of file paths and MD5 hashes into a static dictionary. The
 * worker then checks each local file and downloads and unpacks a zipped copy of any file that is
 * missing or differs, using the reserve URLs when configured. All transfers go through one
 * WebClient and one reset event: downloadFile blocks its caller until FileCompleted signals.
 * Refresh starts background threads for server pings, an online counter, an animation and a
 * self-update check, and the manifest step waits for that check to finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace GameUpdater
{
	public sealed class Download : INotifyPropertyChanged
	{
		/// <summary>
		/// Polled between files, between retries and on every progress event; setting it stops the
		/// current transfer and makes the running update return through setCancel.
		/// </summary>
		public bool Cancel;

		#region Variables

		/// <summary>
		/// Maps each manifest path to its expected lowercase hex MD5; StartDownloadFilesList
		/// replaces it on every run, and StartUpdateSystem reads it.
		/// </summary>
		private static Dictionary<string, string> _files = new Dictionary<string, string>();
		/// <summary>
		/// Reset before each transfer and set by FileCompleted, or by the self-update catch block,
		/// so the waiting thread resumes once the transfer ends either way.
		/// </summary>
		private readonly ManualResetEvent _downloadDone = new ManualResetEvent(false);
		private readonly WebClient _myWebClient = new WebClient();
		/// <summary>
		/// Checked once per second during the countdown in AutoStartGame; clearing it stops the
		/// game from starting.
		/// </summary>
		public bool Autostart = true;
		private BackgroundWorker _worker = new BackgroundWorker();
		/// <summary>
		/// Text put in place of "%S" in the current status message; null removes the placeholder.
		/// </summary>
		private string statusS = "";

		#endregion

		#region Singleton

		private static volatile Download _instance;
		private static readonly object SyncRoot = new Object();
		/// <summary>
		/// The WebClient events are hooked once here, so every download in this class reports to
		/// ProgressChanged and FileCompleted.
		/// </summary>
		private Download()
		{
			CancelActive = false;
			SimpleCheckActive = true;
			FullCheckActive = true;
			StartActive = true;
			_myWebClient.DownloadProgressChanged += ProgressChanged;
			_myWebClient.DownloadFileCompleted += FileCompleted;
		}

		/// <summary>
		/// Double-checked locking: the volatile field and the second null test inside the lock let
		/// only one thread create the instance.
		/// </summary>
		public static Download Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
							_instance = new Download();
					}
				}

				return _instance;
			}
		}

		#endregion

		#region NotifyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		#endregion

		#region Properties

		private bool _login;
		public bool Login
		{
			get { return _login; }
			set
			{
				if (value == _login)
					return;

				_login = value;
				NotifyPropertyChanged("Login");
			}
		}

		private bool _game;
		public bool Game
		{
			get { return _game; }
			set
			{
				if (value == _game)
					return;

				_game = value;
				NotifyPropertyChanged("Game");
			}
		}
		private string _online = "";
		public string Online
		{
			get { return _online; }
			set
			{
				if (value == _online)
					return;

				_online = value;
				NotifyPropertyChanged("Online");
			}
		}

		private string _label;
		public string Label
		{
			get { return _label; }
			set
			{
				if (value == _label)
					return;

				_label = value;
				NotifyPropertyChanged("Label");
			}
		}

		private string _percent1 = "0%";
		public string Percent1
		{
			get { return _percent1; }
			set
			{
				if (value == _percent1)
					return;

				_percent1 = value;
				NotifyPropertyChanged("Percent1");
			}
		}

		private string _percent2 = "0%";
		public string Percent2
		{
			get { return _percent2; }
			set
			{
				if (value == _percent2)
					return;

				_percent2 = value;
				NotifyPropertyChanged("Percent2");
			}
		}
		private int _value1;
		public int Value1
		{
			get { return _value1; }
			set
			{
				if (value == _value1)
					return;

				_value1 = value;
				// The division runs first in integer arithmetic, so with Maximum1 at 100 the label
				// equals Value1, e.g. 40 shows as "40%".
				Percent1 = (_maxValue1 / 100 * _value1) + "%";
				NotifyPropertyChanged("Value1");
			}
		}
		private int _value2;
		public int Value2
		{
			get { return _value2; }
			set
			{
				if (value == _value2)
					return;

				_value2 = value;
				// Example: 3 of 12 files gives 300 / 12 = "25%"; with Maximum2 at 0 this throws
				// DivideByZeroException.
				Percent2 = (_value2 * 100 / _maxValue2) + "%";
				NotifyPropertyChanged("Value2");
			}
		}
		private int _maxValue1 = 100;
		public int Maximum1
		{
			get
			{
				return _maxValue1;
			}
			set
			{
				if (value == _maxValue1)
					return;

				_maxValue1 = value;
				NotifyPropertyChanged("Maximum1");
			}
		}
		private int _maxValue2 = 100;
		public int Maximum2
		{
			get
			{
				return _maxValue2;
			}
			set
			{
				if (value == _maxValue2)
					return;

				_maxValue2 = value;
				NotifyPropertyChanged("Maximum2");
			}
		}

		private bool _cancelActive;
		public bool CancelActive
		{
			get
			{
				return _cancelActive;
			}
			set
			{
				if (value == _cancelActive)
					return;

				_cancelActive = value;
				NotifyPropertyChanged("CancelActive");
			}
		}
		private bool _simpleCheckActive;
		public bool SimpleCheckActive
		{
			get
			{
				return _simpleCheckActive;
			}
			set
			{
				if (value == _simpleCheckActive)
					return;

				_simpleCheckActive = value;
				NotifyPropertyChanged("SimpleCheckActive");
			}
		}

		private bool _fullCheckActive;
		public bool FullCheckActive
		{
			get
			{
				return _fullCheckActive;
			}
			set
			{
				if (value == _fullCheckActive)
					return;

				_fullCheckActive = value;
				NotifyPropertyChanged("FullCheckActive");
			}
		}
		private bool _startActive;
		public bool StartActive
		{
			get
			{
				return _startActive;
			}
			set
			{
				if (value == _startActive)
					return;

				_startActive = value;
				NotifyPropertyChanged("StartActive");
			}
		}
		private string _animation = "";
		public string Animation
		{
			get { return _animation; }
			set
			{
				if (value == _animation)
					return;

				_animation = value;
				NotifyPropertyChanged("Animation");
			}
		}
		#endregion

		#region Update

		/// <summary>
		/// Each call makes a fresh worker without stopping an earlier one, so it should be called
		/// only while no update is running.
		/// </summary>
		public void StartUpdateSystemFull()
		{
			_worker = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
			_worker.DoWork += _worker_DoWorkFull;
			_worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
			_worker.ProgressChanged += _worker_ProgressChanged;
			_worker.RunWorkerAsync();
		}

		public void StartUpdateSystem()
		{
			_worker = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
			_worker.DoWork += _worker_DoWork;
			_worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
			_worker.ProgressChanged += _worker_ProgressChanged;
			_worker.RunWorkerAsync();
		}

		public void StartUpdateOther()
		{
			_worker = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
			_worker.DoWork += _worker_DoWorkOther;
			_worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
			_worker.ProgressChanged += _worker_ProgressChanged;
			_worker.RunWorkerAsync();
		}

		void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		/// <summary>
		/// Sets the file counter to the manifest size however the work ended, so the second bar
		/// reads full after a cancel or a failure too.
		/// </summary>
		void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			Value2 = _files.Count;
		}

		void _worker_DoWork(object sender, DoWorkEventArgs e)
		{
			if (!StartDownloadFilesList(false))
				return;

			if (!StartUpdateSystem(true))
				return;
			AutoStartGame();
		}
		/// <summary>
		/// Two passes: the full manifest is applied with onlySystem false, then the fast manifest
		/// replaces _files and is applied again.
		/// </summary>
		void _worker_DoWorkFull(object sender, DoWorkEventArgs e)
		{
			if (!StartDownloadFilesList(true))
				return;

			if (!StartUpdateSystem(false))
				return;

			if (!StartDownloadFilesList(false))
				return;

			if (!StartUpdateSystem(true))
				return;
			AutoStartGame();
		}
		void _worker_DoWorkOther(object sender, DoWorkEventArgs e)
		{
			if (!StartDownloadFilesList(false, true))
				return;

			if (!StartUpdateSystem(true, true))
				return;
			AutoStartGame();
		}
		#endregion

		#region Actions

		/// <summary>
		/// The number is a message id looked up in UILanguage; the text is built in reloadStatus.
		/// </summary>
		public void statusLabel(int msg)
		{
			lastMsg = msg;
			statusS = null;
			reloadStatus();
		}

		public void statusLabel(int msg, string s)
		{
			lastMsg = msg;
			statusS = s;
			reloadStatus();
		}
		private int lastMsg = 0;
		/// <summary>
		/// Keeps the last id and argument so the label can be rebuilt later, e.g. after the
		/// language changes.
		/// </summary>
		public void reloadStatus()
		{
			Label = UILanguage.GetVariable(lastMsg).Replace("%S", statusS);
		}

		/// <summary>
		/// Counts down one second at a time, showing the seconds left, then launches the game and
		/// kills this process, so nothing after this call runs on success.
		/// </summary>
		public void AutoStartGame()
		{
			if (!Globals.autoStart)
				return;

			for (var i = 0; i < Globals.autoStartDelay; i++)
			{
				if (!Autostart)
					return;

				statusLabel(2, (Globals.autoStartDelay - i).ToString());
				Thread.Sleep(1000);
			}
			statusLabel(3);
			MainWindow.StartGame();
			Process.GetCurrentProcess().Kill();
		}

		/// <summary>
		/// The loop runs only while useAutorefresh is set; otherwise the thread ends without ever
		/// setting Login.
		/// </summary>
		public void pingLogin()
		{
			while (Globals.useAutorefresh)
			{
				Login = ping(Globals.loginServerAddr);
				Thread.Sleep(Globals.autorefresInterval*1000);
			}
		}

		public void pingGame()
		{
			while (Globals.useAutorefresh)
			{
				Game = ping(Globals.gameServerAddr);
				Thread.Sleep(Globals.autorefresInterval * 1000);
			}
		}

		/// <summary>
		/// Each cycle makes up to 10 tries; a null body or a non-numeric reply makes Parse throw,
		/// which counts as -1, so Online keeps its previous value when every try fails.
		/// </summary>
		public void pingOnline()
		{
			Online = "---";
			while (Globals.useAutorefresh)
			{
				var i = -1;
				var l = 0;
				while (i < 0 && l < 10) 
				{
					l++;
					try
					{
						i = Int32.Parse(GetWebString(Globals.txtOnlineURL));
					}
					catch
					{
						i = -1;
					}
				}
				if(i >= 0 && i < Int32.MaxValue)
					Online = i.ToString();
				Thread.Sleep(Globals.autorefresInterval * 1000);
			}
		}

		bool _animStarted;
		bool _pingStarted;
		/// <summary>
		/// Never returns; it ends only because Refresh starts it as a background thread, which dies
		/// with the process.
		/// </summary>
		public void animThread()
		{
			while (true)
			{
				for (int i = 1; i <= Globals.animCount; i++)
				{
					Animation = "images/anim/" + i + ".png";
					Thread.Sleep(Globals.animDelay);
				}
			}
		}

		/// <summary>
		/// Ping threads start only while _pingStarted is false, and it becomes true only when
		/// autorefresh is on; with autorefresh off their loops exit at once, so repeat calls start
		/// nothing lasting.
		/// </summary>
		public void Refresh()
		{
			if (Globals.useLoginStatus && !_pingStarted)
				new Thread(pingLogin) {IsBackground = true}.Start();
			if (Globals.useGameStatus && !_pingStarted)
				new Thread(pingGame) {IsBackground = true}.Start();
			if (Globals.useOnline && !_pingStarted)
				new Thread(pingOnline) {IsBackground = true}.Start();
			_pingStarted = Globals.useAutorefresh;
			if (Globals.useAnimation && !_animStarted)
			{
				_animStarted = true;
				new Thread(animThread) {IsBackground = true}.Start();
			}
			if (Globals.selfUpdate && !_selfCheck)
			{
				_selfCheck = true;
				new Thread(selfThread) {IsBackground = true}.Start();
			}
		}
		bool _selfCheck;
		/// <summary>
		/// All buttons are disabled while the check runs; a false result ends the application, and
		/// clearing _selfCheck at the end releases the wait in StartDownloadFilesList.
		/// </summary>
		public void selfThread()
		{
			Cancel = false;
			CancelActive = false;
			SimpleCheckActive = false;
			FullCheckActive = false;
			StartActive = false;
			if (!CheckSelf())
			{
				Environment.Exit(0);
			}
			Cancel = false;
			CancelActive = false;
			SimpleCheckActive = true;
			FullCheckActive = true;
			StartActive = true;
			_selfCheck = false;
		}

		/// <summary>
		/// Returns true only when the remote version string equals currentVersion; any other text,
		/// newer or older, starts a self-update, and every other path returns false or kills the
		/// process.
		/// </summary>
		public bool CheckSelf()
		{
			bool isUpdaterURL = true;
			// CodeBase is a file URI, and GetFileName takes the part after the last separator,
			// i.e. the executable's name.
			var appExeName = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
			var newFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "new." + appExeName);
			var s = GetWebString(Globals.txtVersionURL);
			if(s == null && Globals.useReservUpdate)
				s = GetWebString(Globals.reserv_txtVersionURL);
			if(s == null)
			{
				statusLabel(5);
				Cancel = false;
				CancelActive = false;
				SimpleCheckActive = false;
				FullCheckActive = false;
				StartActive = false;
				return false;
			}
			if (Globals.currentVersion != s)
			{
				statusLabel(4);
				try
				{
					// This path and the download target are relative, so they resolve against the
					// current directory, while newFileName below uses the application base
					// directory.
					File.Delete("new." + appExeName);
				}
				catch
				{
					statusLabel(5);
					Cancel = false;
					CancelActive = false;
					SimpleCheckActive = false;
					FullCheckActive = false;
					StartActive = false;
					return false;
				}
				var updaterUrl = Globals.updaterURL;
				if (!IsUrlExist(updaterUrl) && Globals.useReservUpdate)
				{
					updaterUrl = Globals.reserv_updaterURL;
					if (!IsUrlExist(updaterUrl))
					{
						isUpdaterURL = false;
					}
				}
				if (isUpdaterURL)
				{
					_downloadDone.Reset();
					_download_error = false;
					// isUpdaterURL is captured by the lambda; it is set before the event is
					// signalled, so the waiting thread sees it after WaitOne.
					Task.Factory.StartNew(() =>
						{
							try
							{
								_myWebClient.DownloadFileAsync(new Uri(updaterUrl),
								                               Globals.selfArchive ? appExeName + ".zip" : "new." + appExeName);
							}
							catch (Exception)
							{
								isUpdaterURL = false;
								_downloadDone.Set();
							}
						});
					_downloadDone.WaitOne();
				}
				if (!isUpdaterURL || _download_error)
				{
					statusLabel(5);
					Cancel = false;
					CancelActive = false;
					SimpleCheckActive = false;
					FullCheckActive = false;
					StartActive = false;
					return false;
				}
				if (Globals.selfArchive)
				{
					unzipFile(appExeName + ".zip", AppDomain.CurrentDomain.BaseDirectory, Globals.selfPassword);
				}
				// Starts the downloaded copy with elevation via the "runas" verb, then kills this
				// process so the new executable can take over.
				Process.Start(new ProcessStartInfo{Verb = "runas", FileName = newFileName, UseShellExecute = true});
				Process.GetCurrentProcess().Kill();
				return false;
			}
			// Versions match: a leftover "new." copy from an earlier self-update is removed.
			if (File.Exists(newFileName))
				File.Delete(newFileName);
			return true;
		}

		/// <summary>
		/// Sends a HEAD request; any exception, including a timeout or an error status, counts as
		/// absent.
		/// </summary>
		public bool IsUrlExist(string url, int timeOutMs = 5000)
		{
			var request = WebRequest.Create(url);
			request.Method = "HEAD";
			request.Timeout = timeOutMs;
			try
			{
				request.GetResponse().Close();
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true once the manifest is parsed into _files; every failure returns false after
		/// updating status and buttons.
		/// </summary>
		public bool StartDownloadFilesList(bool full, bool other = false)
		{
			string filename = "update.xml";
			var xmlFile = new XmlTextReader(filename);
			xmlFile.XmlResolver = null;
			// Refresh may start the self-update thread, and the loop below waits for it so the
			// manifest is not fetched while a self-update is pending.
			Refresh();
			while (_selfCheck)
			{
				Thread.Sleep(200);
			}

			// full takes priority over other; with neither, the fast URL is used, and
			// _download_url stays set for StartUpdateSystem.
			if (full) _download_url = Globals.fullUpdateURL;
			else if (other) _download_url = Globals.otherUpdateURL;
			else _download_url = Globals.fastUpdateURL;

			try
			{
				if (!downloadFile(_download_url + "files.xml", filename))
				{
					if (Cancel)
					{
						statusLabel(1);
						File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);
						return setCancel();
					}
					if (Globals.useReservUpdate)
					{
						if (full) _download_url = Globals.reserv_fullUpdateURL;
						else if (other) _download_url = Globals.reserv_otherUpdateURL;
						else _download_url = Globals.reserv_fastUpdateURL;

						if (!downloadFile(_download_url + "files.xml", filename))
						{
							if (Cancel)
							{
								statusLabel(1);
								File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);
								return setCancel();
							}
							statusLabel(6);
							File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);
							return setCancel();
						}
					}
					else
					{
						statusLabel(6);
						File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);
						return setCancel();
					}
				}
				_files = new Dictionary<string, string>();
				// Each "set" element contributes its first attribute as the path and its second as
				// the hash; fewer than two attributes, or a repeated path, throws and lands in the
				// catch below.
				while (xmlFile.Read())
				{
					if (xmlFile.NodeType == XmlNodeType.Element && xmlFile.Name.Equals("set"))
					{
						var attrList = new List<string>();
						while (xmlFile.MoveToNextAttribute())
						{
							attrList.Add(xmlFile.Value);
						}
						_files.Add(attrList[0], attrList[1]);
					}
				}
				xmlFile.Close();
				File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);
				return true;
			}
			catch (Exception)
			{
				xmlFile.Close();
				File.Delete(AppDomain.CurrentDomain.BaseDirectory + filename);

				statusLabel(6);
				Cancel = false;
				CancelActive = false;
				SimpleCheckActive = true;
				FullCheckActive = true;
				// Unlike setCancel, this failure path leaves Start disabled.
				StartActive = false;

				return false;
			}
		}

		public void stopDownload()
		{
			_myWebClient.CancelAsync();
		}

		/// <summary>
		/// Returns false so callers can write "return setCancel();"; Start is enabled only when
		/// updates do not run automatically on start.
		/// </summary>
		private bool setCancel()
		{
			Cancel = false;
			CancelActive = false;
			SimpleCheckActive = true;
			FullCheckActive = true;
			StartActive = !Globals.useAutoUpdateOnStart;
			return false;
		}

		/// <summary>
		/// Polls up to 3000 times, sleeping at least 1 ms each time, until File.Open succeeds, and
		/// returns whether it did; the stream it opened is closed before returning.
		/// </summary>
		public bool WaitFile(string FileName)
		{
			var c = 0;
			bool isFileLocked = true;
			FileStream fs = null;
			while (isFileLocked && c < 3000)
			{
				c++;
				try
				{
					fs = File.Open(FileName, FileMode.Open);
					if (fs != null)
						isFileLocked = false;
				}
				catch (Exception)
				{
					isFileLocked = true;
				}
				System.Threading.Thread.Sleep(1);
			}
			if (fs != null)
				fs.Close();
			return !isFileLocked;
		}

		/// <summary>
		/// Returns true after every file has been checked; a cancel or any download or unpack
		/// failure returns false through setCancel.
		/// </summary>
		public bool StartUpdateSystem(bool onlySystem, bool other = false)
		{
			Value1 = 0;
			Value2 = 0;
			Maximum1 = 100;
			Maximum2 = _files.Count;
			CancelActive = true;
			SimpleCheckActive = false;
			FullCheckActive = false;
			StartActive = false;
			// Files in eraseList are removed before the manifest is applied.
			for (var i = 0; i < Globals.eraseList.Length; i++)
			{
				File.Delete(Globals.eraseList[i]);
			}
			foreach (KeyValuePair<string, string> item in _files)
			{
				if(Cancel)
				{
					statusLabel(1);
					return setCancel();
				}

				Value2++;
				var fileName = item.Key.Replace("\\", "/");
				// Keys are expected to start with one separator character. Example: "\data\a.bin"
				// has its last "\" at index 5, so Substring(1, 5) gives "data\" and fileDir
				// becomes base + "data\".
				var fileDir = AppDomain.CurrentDomain.BaseDirectory + item.Key.Substring(1, item.Key.LastIndexOf("\\", StringComparison.Ordinal));
				// Continuing the example: fileName is "/data/a.bin", so the name after the last
				// "/" is "a.bin" and fullFileName is base + "data\a.bin".
				var fullFileName = fileDir + fileName.Substring(fileName.LastIndexOf("/", StringComparison.Ordinal) + 1);
				var fullFileArchive = fullFileName + ".zip";
				try
				{
					Directory.CreateDirectory(fileDir);
				}
				catch (Exception)
				{
					// ignored
				}
				statusLabel(7, fileName);
				bool soft = false;
				// Paths containing any softCheck entry are never downloaded, even when missing;
				// only the path is lowercased, so entries match only if written in lowercase.
				for (int i = 0; i < Globals.softCheck.Length; i++)
				{
					if(fullFileName.ToLower().Contains(Globals.softCheck[i]))
					{
						soft = true;
						break;
					}
				}
				if (!soft && (!File.Exists(fullFileName) || GetMd5HashFromFile(fullFileName) != item.Value))
				{
					statusLabel(8, fileName);
					// Strips the base directory, then cuts at the last "\": base +
					// "data\a.bin.zip" becomes "data", a relative folder for unzipFile.
					string outDir = fullFileArchive.Replace(AppDomain.CurrentDomain.BaseDirectory, "");
					outDir = outDir.Substring(0, outDir.LastIndexOf("\\", StringComparison.Ordinal));
					if (!downloadFile(_download_url + fileName + ".zip", fullFileArchive))
					{
						if (Cancel)
						{
							statusLabel(1);
							return setCancel();
						}
						if(Globals.useReservUpdate)
						{

							string dlurl;

							// Here onlySystem false picks the reserve full URL, matching the first
							// pass of _worker_DoWorkFull.
							if (!onlySystem) dlurl = Globals.reserv_fullUpdateURL;
							else if (other) dlurl = Globals.reserv_otherUpdateURL;
							else dlurl = Globals.reserv_fastUpdateURL;

							if (!downloadFile(dlurl + fileName + ".zip", fullFileArchive))
							{
								if (Cancel)
								{
									statusLabel(1);
									return setCancel();
								}
								statusLabel(6);
								return setCancel();
							}
						}
					}

					if(Cancel)
					{
						statusLabel(1);
						return setCancel();
					}

					// Waits until the finished archive can be opened before unpacking it.
					if (!WaitFile(fullFileArchive))
					{
						statusLabel(6);
						return setCancel();
					}

					if (!unzipFile(fullFileArchive, outDir))
					{
						statusLabel(6);
						return setCancel();
					}
				}
			}

			if (Cancel)
			{
				statusLabel(1);
				return setCancel();
			}

			CancelActive = false;
			SimpleCheckActive = true;
			FullCheckActive = true;
			StartActive = true;

			statusLabel(9);

			return true;
		}

		private bool _download_error = false;
		private string _download_url;
		/// <summary>
		/// Makes up to 10 attempts while FileCompleted reports an error. Example: three failures
		/// and then a success return true after four attempts. A cancel before or after any attempt
		/// returns false at once.
		/// </summary>
		private bool downloadFile(string URL, string savePath)
		{
			var tryes = 0;
			do
			{
				_download_error = false;
				if (Cancel)
					return false;
				tryes++;
				_downloadDone.Reset();
				// The transfer is asynchronous; WaitOne blocks until FileCompleted sets the event.
				_myWebClient.DownloadFileAsync(new Uri(URL), savePath);
				_downloadDone.WaitOne();
				if (Cancel)
					return false;
			} while (_download_error && tryes < 10);
			return !_download_error;
		}

		/// <summary>
		/// Returns false on any exception. Entries whose full path would leave savePath throw into
		/// the catch; the archive is deleted only after every entry is written.
		/// </summary>
		private bool unzipFile(string zipPath, string savePath, string pass = null)
		{
			FileStream fs = null;
			FileStream sw = null;
			try
			{
				fs = File.Open(zipPath, FileMode.Open);
				if (fs == null)
					return false;
				var zip = new ZipInputStream(fs);
				// A null or empty password leaves the archive read without one.
				if(pass != null && pass != "")
					zip.Password = pass;
				// A relative savePath resolves against the current directory; the trailing
				// separator means only paths inside that folder match the prefix test.
				var targetRoot = Path.GetFullPath(savePath + "\\");
				ZipEntry zipEntry = zip.GetNextEntry();
				while (zipEntry != null)
				{
					if (zipEntry.IsFile)
					{
						var fi = new FileInfo(string.Format(savePath + "\\{0}", zipEntry.Name));
						if (!fi.FullName.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
							throw new IOException("Archive entry points outside of the target folder: " + zipEntry.Name);
						if (fi.Directory != null && !fi.Directory.Exists)
						{
							fi.Directory.Create();
						}
						sw = fi.Create();
						// zip.Length is the current entry's uncompressed size, and the whole entry
						// is read into one buffer.
						byte[] buffer = new byte[zip.Length];
						zip.Read(buffer, 0, buffer.Length);
						sw.Write(buffer, 0, buffer.Length);
						sw.Close();
					}
					zipEntry = zip.GetNextEntry();
				}
				zip.Close();
				File.Delete(zipPath);
			}
			catch (Exception)
			{
				if(fs != null)
					fs.Close();
				if(sw != null)
					sw.Close();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Marks an error for downloadFile's retry loop before releasing the waiting thread; the
		/// first bar is set to 100 in either case.
		/// </summary>
		private void FileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				_download_error = true;
			}
			_downloadDone.Set();
			Value1 = 100;
		}

		/// <summary>
		/// Every progress event also checks Cancel, so setting it aborts the running transfer.
		/// </summary>
		private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			Value1 = e.ProgressPercentage;
			if(Cancel)
				_myWebClient.CancelAsync();
		}

		#region Utils

		/// <summary>
		/// Returns the hash as lowercase hex pairs, the form compared with the manifest values; the
		/// file is opened with ReadWrite sharing so files held open elsewhere can still be read.
		/// </summary>
		private static string GetMd5HashFromFile(string fileName)
		{
			using (var file = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				if (file != null)
				{
					var md5 = new MD5CryptoServiceProvider();
					byte[] retVal = md5.ComputeHash(file);
					file.Close();

					var sb = new StringBuilder();
					foreach (byte b in retVal)
						sb.Append(b.ToString("x2"));
					return sb.ToString();
				}
			}
			return "";
		}

		/// <summary>
		/// Returns the whole response body as text, or null on any failure, which callers treat as
		/// unreachable.
		/// </summary>
		public string GetWebString(string url)
		{
			string strResponse = null;
			try
			{
				var req = (HttpWebRequest)WebRequest.Create(url);
				req.UserAgent = "Mozila/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; MyIE2;";
				req.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
				req.Headers.Add("Accept-Language", "ru");
				using (var resStream = req.GetResponse().GetResponseStream())
				{
					if (resStream != null)
						using (var sr = new StreamReader(resStream))
						{
							strResponse = sr.ReadToEnd();
						}
				}
				return strResponse;
			}
			catch
			{
				return null;
				
			}
			
		}

		/// <summary>
		/// Expects "host:port"; a missing or non-numeric port throws inside the try and gives
		/// false, as does any refused connection.
		/// </summary>
		private static bool ping(string server)
		{
			bool retVal;

			var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.LingerState = new LingerOption(true, 2);
			s.NoDelay = true;
			var address = server.Split(':');
			try
			{
				s.Connect(address[0], int.Parse(address[1]));
			}
			catch (SocketException)
			{
				
			}
			catch (Exception)
			{
				
			}
			finally
			{
				// The result is just whether Connect succeeded; the socket is closed in both
				// branches.
				if (s.Connected)
				{
					s.Close();
					retVal = true;
				}
				else
				{
					s.Close();
					retVal = false;
				}
			}


			return retVal;
		} 
		#endregion
		#endregion
	}
}
