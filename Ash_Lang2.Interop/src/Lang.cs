using System;
using System.Windows;

namespace Ash_Lang2.Interop
{
	public static class Lang
	{
		/// <summary>The text of key in the current language, else def.</summary>
		public static string _(string key, string def)
		{
			return AshLangManager.GetLocalString(key, def);
		}

		/// <summary>Sets target's property to the text of key and sets it again whenever the language changes.</summary>
		public static TranslationObject _to(string key, string def, DependencyObject target, DependencyProperty property)
		{
			return new TranslationObject(key, def, target, property);
		}
	}

	/// <summary>
	/// A translated text that keeps a property up to date: on every language change it writes the new
	/// text into the property, as long as the target lives. Shown as its text.
	/// </summary>
	public class TranslationObject
	{
		private readonly string key;
		private readonly string def;
		private readonly WeakReference target;
		private readonly DependencyProperty property;

		public TranslationObject(string key, string def, DependencyObject target, DependencyProperty property)
		{
			this.key = key;
			this.def = def;
			this.target = new WeakReference(target);
			this.property = property;
			target.SetValue(property, Text);
			AshLangManager.LanguageChanged += OnLanguageChanged;
		}

		public string Text
		{
			get { return Lang._(key, def); }
		}

		private void OnLanguageChanged(object sender, EventArgs e)
		{
			DependencyObject obj = target.Target as DependencyObject;
			if (obj == null)
			{
				AshLangManager.LanguageChanged -= OnLanguageChanged;
				return;
			}
			obj.SetValue(property, Text);
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
