/*
 * Checks IniFiles and the language switch: choosing a language stores it in the updater config and
 * changes the status texts, and typed reads fall back to defaults, parse booleans and leave other
 * keys and sections intact.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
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
				// The test expects statusLabel(9) to show the Russian success text once Russian is
				// chosen, and reloadStatus to redraw the same status in English after the switch.
				Download.Instance.statusLabel(9);
				Assert.Equal("Обновление успешно завершено.", Download.Instance.Label);

				UILanguage.SetENG(true);
				Assert.Equal("English", IniFiles.GetValue("L2Updater", "Language", "null", IniFiles.GetUpdaterConfigName()));
				Download.Instance.reloadStatus();
				Assert.Equal("Update successful.", Download.Instance.Label);
			}
			finally
			{
				// Restores English so that later tests, which compare English labels, do not run
				// in Russian.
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
			// The value tRUE reads as true whatever its letter case, and the write to section
			// Second leaves FirstRun in section L2Updater untouched.
			Assert.True(IniFiles.GetValue("L2Updater", "FirstRun", false, file));

			IniFiles.SetValue("L2Updater", "FirstRun", "yes", file);
			Assert.False(IniFiles.GetValue("L2Updater", "FirstRun", true, file));
			Assert.Equal("kept", IniFiles.GetValue("L2Updater", "Other", "def", file));
			Assert.Equal("False", IniFiles.GetValue("Second", "FirstRun", "def", file));

			var culture = Thread.CurrentThread.CurrentCulture;
			try
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				IniFiles.SetValue("L2Updater", "Volume", 0.75f);
				Assert.Equal(0.75f, IniFiles.GetValue("L2Updater", "Volume", 0f));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
				File.Delete(IniFiles.GetLangPath("option.ini"));
			}
		}
	}
}
