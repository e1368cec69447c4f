using System;
using System.IO;
using Xunit;

namespace GameUpdater.Tests
{
	public class IniFilesTests
	{
		[Fact]
		public void LanguageChoiceIsStoredAndSwitchesStatusTexts()
		{
			try
			{
				UILanguage.SetRUS(true);
				Assert.Equal("Russian", IniFiles.GetValue("L2Updater", "Language", "null", IniFiles.GetUpdaterConfigName()));
				Download.Instance.statusLabel(9);
				Assert.Equal("Обновление успешно завершено.", Download.Instance.Label);

				UILanguage.SetENG(true);
				Assert.Equal("English", IniFiles.GetValue("L2Updater", "Language", "null", IniFiles.GetUpdaterConfigName()));
				Download.Instance.reloadStatus();
				Assert.Equal("Update successful.", Download.Instance.Label);
			}
			finally
			{
				UILanguage.SetENG(false);
			}
		}

		[Fact]
		public void IniValuesReadDefaultsBoolsAndKeepOtherKeys()
		{
			var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.ini");
			File.Delete(file);
			Assert.Equal("def", IniFiles.GetValue("L2Updater", "Missing", "def", file));
			Assert.True(IniFiles.GetValue("L2Updater", "FirstRun", true, file));

			IniFiles.SetValue("L2Updater", "FirstRun", "tRUE", file);
			IniFiles.SetValue("L2Updater", "Other", "kept", file);
			IniFiles.SetValue("Second", "FirstRun", "False", file);
			Assert.True(IniFiles.GetValue("L2Updater", "FirstRun", false, file));

			IniFiles.SetValue("L2Updater", "FirstRun", "yes", file);
			Assert.False(IniFiles.GetValue("L2Updater", "FirstRun", true, file));
			Assert.Equal("kept", IniFiles.GetValue("L2Updater", "Other", "def", file));
			Assert.Equal("False", IniFiles.GetValue("Second", "FirstRun", "def", file));
		}
	}
}
