/*
 * Holds the updater's settings as public static mutable fields with built-in defaults, grouped
 * into language and paths, launch options, update mirrors, extra links, server status and
 * self-update. IniFiles reads updaterConfigName and the two system folder names to build config
 * paths, so changing these values changes which folder and file every read and write uses. Any
 * code may reassign these fields at run time.
 */
namespace GameUpdater {
	static class Globals {
		//---------------localization-----------//

		public static string updaterName = "updater";
		/// <summary>
		/// File name only; IniFiles.GetUpdaterConfigName joins it with the base directory and the
		/// folder for the current language.
		/// </summary>
		public static string updaterConfigName = "updater.ini";
		public static bool linkCreate = true;

		/// <summary>
		/// Both language folders default to the same name, so the language choice only changes the
		/// resolved path once they differ.
		/// </summary>
		public static string systemPathENG = "system";
		public static string systemPathRUS = "system";

		//---------------main options-----------//

		public static string gameEXE = "l2.exe";
		public static bool autoStart = true;
		/// <summary>
		/// Counted in seconds, matching the "%S" placeholder in the autostart message strings.
		/// </summary>
		public static int autoStartDelay = 5;
		public static bool useLanguage = true;
		public static bool useAutoLanguage = true;
		public static bool defaultRussian = false;
		public static bool useSingleFolder = false;
		public static string rusForIni = "8";
		public static string engForIni = "1";
		public static bool showPercent = true;

		//---------------links options----------//
		public static string fastUpdateURL = "http://203.0.113.10/eng/";
		public static string fullUpdateURL = "http://203.0.113.10/eng/";
		public static string otherUpdateURL = "";

		/// <summary>
		/// Reserve mirrors parallel the three primary URLs above; empty means no reserve entry is
		/// set.
		/// </summary>
		public static string reserv_fastUpdateURL = "";
		public static string reserv_fullUpdateURL = "";
		public static string reserv_otherUpdateURL = "";

		/// <summary>
		/// Switches that choose between the primary, full, reserve and other update sources.
		/// </summary>
		public static bool useFullUpdate = false;
		public static bool useReservUpdate = false;
		public static bool useOtherUpdate = false;
		public static bool useAutoUpdateOnStart = true;

		//---------------additional links-----------//
		public static string addURL0 = "https://gameserver.example/";
		public static string addURL1 = "https://gameserver.example/panel/description";
		public static string addURL2 = "https://discord.gg/example";
		public static string addURL3 = "https://gameserver.example/panel/donate";
		public static string addURL4 = "https://t.me/examplegameserver";
		public static string addURL5 = "";
		public static string addURL6 = "";
		public static string addURL7 = "";
		public static string addURL8 = "";
		public static string addURL9 = "";

		public static bool useLoginStatus = false;
		/// <summary>
		/// Address and port pair in "host:port" form.
		/// </summary>
		public static string loginServerAddr = "127.0.0.1:2106";
		public static bool useGameStatus = false;
		public static string gameServerAddr = "127.0.0.1:7777";
		public static bool useOnline = false;
		public static string txtOnlineURL = "http://127.0.0.1/online.txt";

		public static bool useAutorefresh = false;
		public static int autorefresInterval = 0;

		//-------------update options---------------//
		public static bool selfUpdate = false;
		public static string currentVersion = "1";
		public static string txtVersionURL = "";
		public static string updaterURL = "";
		public static string reserv_txtVersionURL = "";
		public static string reserv_updaterURL = "http://203.0.113.10/eng/";
		public static bool selfArchive = false;
		public static string selfPassword = "123";
		public static bool useAnimation = false;
		public static int animDelay = 0;
		public static int animCount = 1;
		/// <summary>
		/// File names listed here as plain strings, without folder parts.
		/// </summary>
		public static string[] softCheck =
		{
			"option.ini",
			"chatfilter.ini",
			"s_info.ini",
			"windowsinfo.ini"
		};
		/// <summary>
		/// Empty by default, so no entries unless something assigns this array at run time.
		/// </summary>
		public static string[] eraseList = { };
	}
}
