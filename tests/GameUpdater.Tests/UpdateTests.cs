/*
 * Runs the update jobs of the shared Download instance against a fresh UpdateServer for each test
 * and waits on its label and button flags. The constructor points every update address at that
 * server's fast, full and other folders and points the reserve address at a port nothing listens
 * on. Each test publishes files, starts a job and polls with WaitFor, then checks file contents
 * and the paths the server saw.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace GameUpdater.Tests
{
	/// <summary>
	/// The update jobs, started as MainWindow's buttons start them, against an update server on
	/// 127.0.0.1. Files land in the base folder, as the updater's own files do.
	/// </summary>
	public class UpdateTests : IDisposable
	{
		private readonly UpdateServer _server = new UpdateServer();
		/// <summary>
		/// A port that FreePort opened and closed again, with nothing listening on it afterwards,
		/// so requests to this address fail.
		/// </summary>
		private readonly string _dead = "http://127.0.0.1:" + UpdateServer.FreePort() + "/";
		/// <summary>
		/// Download is one shared instance, so state left by one test carries into the next unless
		/// it is reset here.
		/// </summary>
		private readonly Download _download = Download.Instance;

		public UpdateTests()
		{
			// Download's paths build on the trailing separator that Windows gives the base folder.
			// xunit's domain under Mono lacks it: it is added to the setup that Mono keeps.
			var setup = typeof(AppDomain).GetMethod("getSetup", BindingFlags.NonPublic | BindingFlags.Instance);
			if (setup != null && !AppDomain.CurrentDomain.BaseDirectory.EndsWith("/"))
				((AppDomainSetup)setup.Invoke(AppDomain.CurrentDomain, null)).ApplicationBase += "/";
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Globals.autoStart = false;
			Globals.useReservUpdate = false;
			Globals.fastUpdateURL = _server.Url + "fast/";
			Globals.fullUpdateURL = _server.Url + "full/";
			Globals.otherUpdateURL = _server.Url + "other/";
			Globals.reserv_fastUpdateURL = _dead;
			// Resetting the status first keeps a label left by an earlier test from ending a wait
			// early.
			_download.statusLabel(0);
		}

		public void Dispose()
		{
			_server.Dispose();
		}

		private static string GameFile(string name)
		{
			// On Windows this names a file in the system subfolder; elsewhere the backslash stays
			// part of the file name in the base folder.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system\\" + name);
		}

		private static string Content(string name)
		{
			return File.Exists(GameFile(name)) ? File.ReadAllText(GameFile(name)) : null;
		}

		private static void WaitFor(Func<bool> done)
		{
			// Polls every 100 ms for up to 600 rounds, about a minute, then asserts once more so
			// that a timeout fails the test.
			for (var i = 0; i < 600 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		private void WaitForSuccess(string lastFile, string content)
		{
			// the status first, so that no file is read while it is being unpacked
			WaitFor(() => _download.Label == "Update successful." && Content(lastFile) == content);
			// The test also expects StartActive and SimpleCheckActive to be back on once the job
			// has ended.
			Assert.True(_download.StartActive);
			Assert.True(_download.SimpleCheckActive);
		}

		[Fact]
		public void QuickUpdateFetchesOnlyMissingAndChangedFiles()
		{
			File.WriteAllText(GameFile("quick-same.dat"), "same");
			File.WriteAllText(GameFile("quick-old.dat"), "old");
			File.Delete(GameFile("quick-new.dat"));
			File.Delete(GameFile("option.ini"));
			// quick-same.dat matches its listed hash and quick-old.dat does not, and quick-new.dat
			// comes last in the list, so the test waits on it.
			_server.Publish("fast", "quick-same.dat", "same", "option.ini", "[x]", "quick-old.dat", "changed", "quick-new.dat", "new");

			_download.StartUpdateSystem();

			WaitForSuccess("quick-new.dat", "new");
			Assert.Equal("changed", Content("quick-old.dat"));
			Assert.Equal("same", Content("quick-same.dat"));
			// option.ini is listed and missing locally, yet the test expects it to be neither
			// fetched nor written.
			Assert.Null(Content("option.ini"));
			Assert.DoesNotContain("/fast/system/quick-same.dat.zip", _server.Requested);
			Assert.DoesNotContain("/fast/system/option.ini.zip", _server.Requested);
		}

		[Fact]
		public void FullUpdateAppliesFullListThenQuickList()
		{
			File.Delete(GameFile("full-a.dat"));
			File.Delete(GameFile("full-b.dat"));
			_server.Publish("full", "full-a.dat", "a");
			_server.Publish("fast", "full-b.dat", "b");

			_download.StartUpdateSystemFull();

			// full-b.dat comes from the quick list, so its arrival shows that the quick list ran
			// after the full one.
			WaitForSuccess("full-b.dat", "b");
			Assert.Equal("a", Content("full-a.dat"));
		}

		[Fact]
		public void OtherUpdateAppliesOtherList()
		{
			File.Delete(GameFile("other.dat"));
			_server.Publish("other", "other.dat", "o");

			_download.StartUpdateOther();

			WaitForSuccess("other.dat", "o");
		}

		[Fact]
		public void ReserveAddressServesWhenMainOneFails()
		{
			File.Delete(GameFile("reserve.dat"));
			_server.Publish("reserve", "reserve.dat", "r");
			// The main address fails, so only the reserve folder can supply reserve.dat.
			Globals.useReservUpdate = true;
			Globals.fastUpdateURL = _dead;
			Globals.reserv_fastUpdateURL = _server.Url + "reserve/";

			_download.StartUpdateSystem();

			WaitForSuccess("reserve.dat", "r");
		}

		[Fact]
		public void UnreachableServerFailsAndEnablesChecks()
		{
			Globals.fastUpdateURL = _dead;
			// Both flags start off, so the wait below shows that the failure turned them back on.
			_download.SimpleCheckActive = false;
			_download.FullCheckActive = false;

			_download.StartUpdateSystem();

			WaitFor(() => _download.Label == "Failed to load update files.");
			WaitFor(() => _download.SimpleCheckActive && _download.FullCheckActive);
		}

		[Fact]
		public void ArchiveEntryOutsideTargetFolderFailsTheUpdate()
		{
			// The parent of the base folder, where the crafted entry would land if it were
			// extracted.
			var escaped = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "escaped.dat"));
			File.Delete(escaped);
			_server.Publish("fast", "escape.dat", "e");
			// "system\x/../../escaped.dat" leaves the target folder here and on Windows alike
			_server.Files["/fast/system/escape.dat.zip"] = UpdateServer.Zip("x/../../escaped.dat", new byte[] {1});

			_download.StartUpdateSystem();

			WaitFor(() => _download.Label == "Failed to load update files.");
			// The job must fail without writing outside its folder.
			Assert.False(File.Exists(escaped));
		}

		[Fact]
		public void CancelStopsTheUpdate()
		{
			File.Delete(GameFile("held.dat"));
			_server.Publish("fast", "held.dat", "h");
			_server.Held = "/fast/system/held.dat.zip";
			_download.StartUpdateSystem();
			// Held blocks the server on held.dat.zip, so once that file is requested the job is in
			// the middle of a download when it is cancelled.
			Assert.True(_server.HeldRequested.WaitOne(60000));

			// ButtonCancel_Click
			_download.Autostart = false;
			_download.Cancel = true;
			_download.stopDownload();
			_download.statusLabel(1);

			WaitFor(() => _download.SimpleCheckActive && _download.FullCheckActive && !_download.CancelActive);
			// The held request is let go only after the checks are back on, so the cancel cannot
			// depend on that request finishing.
			_server.Release();
			Assert.Equal("Update process aborted.", _download.Label);
			Assert.False(_download.Cancel);
			Assert.Null(Content("held.dat"));
		}

		[Fact]
		public void RefreshShowsServerStatusAndOnline()
		{
			var login = new TcpListener(IPAddress.Loopback, 0);
			login.Start();
			_server.Files["/online.txt"] = Encoding.ASCII.GetBytes("42");
			Globals.loginServerAddr = "127.0.0.1:" + ((IPEndPoint)login.LocalEndpoint).Port;
			// The login port has a listener and the game port has none, so the wait expects Login
			// true and Game false. Game starts true so that the wait shows it was updated.
			Globals.gameServerAddr = "127.0.0.1:" + UpdateServer.FreePort();
			Globals.txtOnlineURL = _server.Url + "online.txt";
			Globals.useLoginStatus = Globals.useGameStatus = Globals.useOnline = Globals.useAutorefresh = true;
			Globals.autorefresInterval = 1;
			_download.Game = true;
			try
			{
				_download.Refresh();

				WaitFor(() => _download.Login && !_download.Game && _download.Online == "42");
			}
			finally
			{
				// Turns the status switches off so that later tests do not run with them on.
				Globals.useLoginStatus = Globals.useGameStatus = Globals.useOnline = Globals.useAutorefresh = false;
				login.Stop();
			}
		}

		[Fact]
		public void CheckSelfAcceptsCurrentVersionAndFailsWithoutVersionText()
		{
			var leftover = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "new.GameUpdater.exe");
			File.WriteAllText(leftover, "old copy");
			// Serving the current version makes CheckSelf succeed and, as asserted, remove the
			// leftover new.GameUpdater.exe.
			_server.Files["/version.txt"] = Encoding.ASCII.GetBytes(Globals.currentVersion);
			Globals.txtVersionURL = _server.Url + "version.txt";

			Assert.True(_download.CheckSelf());
			Assert.False(File.Exists(leftover));

			Globals.txtVersionURL = _dead + "version.txt";
			Assert.False(_download.CheckSelf());
			Assert.Equal("Failed to load new updater.", _download.Label);

			// a newer version whose updater is at neither address
			_server.Files["/version.txt"] = Encoding.ASCII.GetBytes("2");
			Globals.txtVersionURL = _server.Url + "version.txt";
			Globals.useReservUpdate = true;
			Globals.updaterURL = _dead + "GameUpdater.exe";
			Globals.reserv_updaterURL = _server.Url + "missing/GameUpdater.exe";
			// The status is reset before each check, so the same failure text must be set again.
			_download.statusLabel(0);
			Assert.False(_download.CheckSelf());
			Assert.Equal("Failed to load new updater.", _download.Label);

			// without the reserve address the download itself fails
			Globals.useReservUpdate = false;
			_download.statusLabel(0);
			Assert.False(_download.CheckSelf());
			Assert.Equal("Failed to load new updater.", _download.Label);
		}
	}
}
