/*
 * Checks the language manager against language files written into fresh temp folders. A
 * translation is found for the current language and the default is given otherwise, and a property
 * set through Lang._to is set again when the language changes. The manager is static, so each fact
 * registers under its own app id.
 */
using System;
using System.IO;
using System.Windows;
using Ash_Lang2;
using Ash_Lang2.Interop;
using LangID2.Interop;
using Xunit;

namespace MovieStudio.Tests
{
	public class LangTests
	{
		/// <summary>
		/// Minimal dependency object whose Text property Lang._to can set again on a language
		/// change.
		/// </summary>
		private class Target : DependencyObject
		{
			public static readonly DependencyProperty TextProperty =
				DependencyProperty.Register("Text", typeof(object), typeof(Target));
		}

		private static string WriteLanguageFolder(string appId, string langId, string key, string text)
		{
			// A new Guid per call keeps the folders of the two facts apart.
			string folder = Path.Combine(Path.GetTempPath(), "langtests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, appId + "." + langId + ".xml"),
				"<language id=\"" + langId + "\" nativeName=\"Deutsch\" nativeSubName=\"Deutschland\" comment=\"c\">" +
				"<text key=\"" + key + "\">" + text + "</text></language>");
			// Returned as a folder URI ending in a separator, the form AddEx is given here.
			return new System.Uri(folder + Path.DirectorySeparatorChar).ToString();
		}

		[Fact]
		public void TranslatesFromLanguageFileElseGivesDefault()
		{
			AshLangManager.AddEx(WriteLanguageFolder("LangTestsA", "de-de", "Test.Key", "Hallo"), "LangTestsA");
			Assert.Equal(1, AshLangManager.GetLanguageCount("LangTestsA"));
			Assert.Equal("Deutsch", AshLangManager.GetLanguageFile("LangTestsA", 0).NativeName);

			AshLangManager.CurrentLanguage = new LanguageID("de-de");
			Assert.Equal("Hallo", Lang._("Test.Key", "Hello"));
			// A key missing from the language file gives the default.
			Assert.Equal("Other", Lang._("Test.Unknown", "Other"));

			// fr-fr has no file, so even a known key gives its default.
			AshLangManager.CurrentLanguage = new LanguageID("fr-fr");
			Assert.Equal("Hello", Lang._("Test.Key", "Hello"));
		}

		[Fact]
		public void LanguageChangeRaisesEventAndResetsTranslatedProperty()
		{
			AshLangManager.AddEx(WriteLanguageFolder("LangTestsB", "de-at", "Test.Button", "Knopf"), "LangTestsB");
			AshLangManager.CurrentLanguage = new LanguageID("fr-fr");
			var target = new Target();
			target.SetValue(Target.TextProperty, Lang._to("Test.Button", "Button", target, Target.TextProperty));
			Assert.Equal("Button", target.GetValue(Target.TextProperty).ToString());

			int raised = 0;
			EventHandler handler = (s, e) => raised++;
			AshLangManager.LanguageChanged += handler;
			// Switching to de-at must raise LanguageChanged exactly once and rewrite the property
			// with the de-at text.
			AshLangManager.CurrentLanguage = new LanguageID("de-at");
			AshLangManager.LanguageChanged -= handler;

			Assert.Equal(1, raised);
			Assert.Equal("Knopf", target.GetValue(Target.TextProperty));
		}
	}
}
