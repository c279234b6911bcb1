using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using LangID2.Interop;

namespace Ash_Lang2
{
	/// <summary>
	/// Holds the language files of each application id and the current language. A language file is
	/// "&lt;appId&gt;.&lt;language id&gt;.xml" in the folder given to AddEx:
	/// &lt;language id="en-us" nativeName="English" nativeSubName="United States" comment=""&gt;
	///   &lt;text key="Some.Key"&gt;translated text&lt;/text&gt; ...
	/// &lt;/language&gt;
	/// </summary>
	public static class AshLangManager
	{
		private static readonly object sync = new object();
		private static readonly List<LanguageFile> files = new List<LanguageFile>();
		private static LanguageID currentLanguage;

		public static event EventHandler LanguageChanged;

		public static LanguageID CurrentLanguage
		{
			get { return currentLanguage; }
			set
			{
				currentLanguage = value;
				EventHandler handler = LanguageChanged;
				if (handler != null) handler(null, EventArgs.Empty);
			}
		}

		/// <summary>Loads the language files of appId from the folder (a file: URI); a missing folder adds none.</summary>
		public static void AddEx(string folderUri, string appId)
		{
			System.Uri uri;
			string folder = System.Uri.TryCreate(folderUri, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : folderUri;
			if (!Directory.Exists(folder)) return;

			foreach (string path in Directory.GetFiles(folder, appId + ".*.xml"))
			{
				string fullPath = Path.GetFullPath(path);
				lock (sync)
				{
					if (files.Exists(f => f.AppId == appId && f.Path == fullPath)) continue;
				}
				LanguageFile file = LanguageFile.Load(fullPath, appId);
				lock (sync)
				{
					files.Add(file);
				}
			}
		}

		public static int GetLanguageCount(string appId)
		{
			lock (sync)
			{
				return files.FindAll(f => f.AppId == appId).Count;
			}
		}

		public static LanguageFile GetLanguageFile(string appId, int i)
		{
			lock (sync)
			{
				return files.FindAll(f => f.AppId == appId)[i];
			}
		}

		/// <summary>The text of id in the current language, else def.</summary>
		public static string GetLocalString(string id, string def)
		{
			LanguageID lang = currentLanguage;
			if (id == null || lang == null) return def;
			lock (sync)
			{
				foreach (LanguageFile file in files)
				{
					string text;
					if (string.Equals(file.LanguageID.FullID, lang.FullID, StringComparison.OrdinalIgnoreCase) && file.Texts.TryGetValue(id, out text))
						return text;
				}
			}
			return def;
		}
	}

	/// <summary>One language file of an application id: its language and texts.</summary>
	public class LanguageFile
	{
		internal string AppId;
		internal string Path;
		internal readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

		public LanguageID LanguageID { get; private set; }
		public string NativeName { get; private set; }
		public string NativeSubName { get; private set; }
		public string Comment { get; private set; }

		internal static LanguageFile Load(string path, string appId)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			XmlElement root = doc.DocumentElement;
			LanguageFile file = new LanguageFile();
			file.AppId = appId;
			file.Path = path;
			file.LanguageID = new LanguageID(root.GetAttribute("id"));
			file.NativeName = root.GetAttribute("nativeName");
			file.NativeSubName = root.GetAttribute("nativeSubName");
			file.Comment = root.GetAttribute("comment");
			foreach (XmlElement text in root.GetElementsByTagName("text"))
				file.Texts[text.GetAttribute("key")] = text.InnerText;
			return file;
		}
	}
}
