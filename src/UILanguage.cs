/*
 * Keeps the current interface language as one static flag and maps message indices to Russian or
 * English text. SetRUS and SetENG change the flag and, when forced, save the choice to the updater
 * config, whose path itself depends on the flag just set.
 */
using System.Windows;

namespace GameUpdater {
	static class UILanguage {
		public static bool rus = false;

		/// <summary>
		/// Both arrays are indexed in parallel, index 0 is empty, and "%S" marks where callers
		/// insert a value.
		/// </summary>
		public static string[] russian = {
"",
"Обновление отменено.",
"Игра запустится через %S сек.",
"Запуск игры...",
"Обновление апдейтера...",
"При обновлении апдейтера возникла ошибка.",
"При обновлении возникла ошибка.",
"Проверка файла: %S",
"Загрузка файла: %S",
"Обновление успешно завершено.",
"Текущий файл:",
"Все файлы:",
"Создать ярлык на рабочем столе?"
		};
		public static string[] english = {
"",
"Update process aborted.",
"Autostart game after %S seconds...",
"Starting a game...",
"Downloading new updater...",
"Failed to load new updater.",
"Failed to load update files.",
"Check file: %S",
"Download file: %S",
"Update successful.",
"File Progress:",
"Total Progress:",
"Do you want to create a shortcut on the desktop?"
		};

		/// <summary>
		/// The flag is set before saving, so the Russian folder's config file receives the value.
		/// </summary>
		public static void SetRUS(bool force) {
			rus = true;
			if(force)
				IniFiles.SetValue("L2Updater", "Language", "Russian", IniFiles.GetUpdaterConfigName());
		}

		public static void SetENG(bool force) {
			rus = false;
			if (force)
				IniFiles.SetValue("L2Updater", "Language", "English", IniFiles.GetUpdaterConfigName());
		}

		public static bool isRUS() { return rus; }

		public static Visibility isRusUI() { return rus ? Visibility.Visible : Visibility.Hidden; }

		public static Visibility isEngUI() { return rus ? Visibility.Hidden : Visibility.Visible;  }

		/// <summary>
		/// Indices outside 0 to 12 throw IndexOutOfRangeException.
		/// </summary>
		public static string GetVariable(int num) {
			return rus ? russian[num] : english[num];
		}
	}
}
