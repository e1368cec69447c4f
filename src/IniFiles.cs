/*
 * Reads and writes INI values through the Win32 private-profile functions, with typed overloads
 * that convert to and from strings. When no file is given, paths resolve to option.ini inside the
 * base-directory folder picked by the current UILanguage setting, so the language must be set
 * before calls that rely on the default path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Globalization;

namespace GameUpdater {
	static class IniFiles {
		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

		/// <summary>
		/// If the key is missing, the call returns def; values longer than 255 characters come back
		/// truncated by the 256-character buffer.
		/// </summary>
		public static string GetValue(string section, string key, string def, string file = null) {
			file = file ?? GetLangPath("option.ini");

			StringBuilder value = new StringBuilder(256);
			GetPrivateProfileString(section, key, def, value, 256, file);

			return value.ToString();
		}

		public static void SetValue(string section, string key, string value, string file = null) {				
			// The folder for the current language is created whatever file is passed, so an
			// explicit path elsewhere gets no folder created.
			string pathToSys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG);
			if(Directory.Exists(pathToSys) == false)
				Directory.CreateDirectory(pathToSys);

			file = file ?? GetLangPath("option.ini");
			WritePrivateProfileString(section, key, value, file);
		}

		public static int GetValue(string section, string key, int def) {
			// Always reads option.ini; a non-numeric stored value makes Convert.ToInt32 throw
			// FormatException.
			return Convert.ToInt32(GetValue(section, key, def.ToString()));
		}

		public static float GetValue(string section, string key, float def) {
			// Float writes store ".", so reads parse with the invariant culture.
			return Convert.ToSingle(GetValue(section, key, def.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
		}

		public static bool GetValue(string section, string key, bool def, string file = null) {
			// Any stored text other than "True" in any letter case reads as false.
			return GetValue(section, key, def.ToString(), file).Equals("True", StringComparison.OrdinalIgnoreCase);
		}

		public static void SetValue(string section, string key, int value, string file = null) {
			SetValue(section, key, value.ToString(), file);
		}
		public static void SetValue(string section, string key, float value, string file = null) {
			// Under a comma-decimal culture 1.5 formats as "1,5" and is stored as "1.5", so the
			// invariant-culture read can parse it.
			SetValue(section, key, value.ToString().Replace(",", "."), file);
		}

		public static void SetValue(string section, string key, bool value, string file = null) {
			SetValue(section, key, value.ToString(), file);
		}

		public static string GetLangPath(string configName) {
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG, configName);
		}
		public static string GetUpdaterConfigName()
		{
			return GetLangPath(Globals.updaterConfigName);
		}
	}
}
