// Stand-in for the LangID2.Interop library (language ids such as "en-us"), built on CultureInfo.
using System;
using System.Globalization;

namespace LangID2.Interop
{
	public class LanguageID
	{
		private readonly string fullId;
		private readonly CultureInfo culture;

		public LanguageID(string fullId)
		{
			this.fullId = fullId ?? "";
			try
			{
				if (this.fullId.Length > 0)
					culture = CultureInfo.GetCultureInfo(this.fullId);
			}
			catch (CultureNotFoundException)
			{
				culture = null;
			}
		}

		/// <summary>The language of the user interface of the system; "" when it has none.</summary>
		public static LanguageID SystemLanguageID
		{
			get { return new LanguageID(CultureInfo.CurrentUICulture.Name.ToLowerInvariant()); }
		}

		public string FullID
		{
			get { return fullId; }
		}

		public bool IsOk
		{
			get { return culture != null; }
		}

		public string EnglishLanguageName
		{
			get
			{
				if (culture == null) return "";
				CultureInfo neutral = culture.IsNeutralCulture || culture.Parent == CultureInfo.InvariantCulture ? culture : culture.Parent;
				return neutral.EnglishName;
			}
		}

		public string EnglishCountryName
		{
			get
			{
				if (culture == null || culture.IsNeutralCulture) return "";
				try
				{
					return new RegionInfo(culture.Name).EnglishName;
				}
				catch (ArgumentException)
				{
					return "";
				}
			}
		}

		/// <summary>The flag picture of the language (one blank placeholder for all).</summary>
		public Uri FlagResourceURI
		{
			get { return new Uri("pack://application:,,,/Stubs;component/LangID2/flag.png"); }
		}

		public override string ToString()
		{
			return fullId;
		}
	}
}
