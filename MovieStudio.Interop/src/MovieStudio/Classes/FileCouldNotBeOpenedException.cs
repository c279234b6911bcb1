/*
 * Exception whose message adds the URI and the native media info text, so a log shows both.
 */
using System;
using Peru;
using MovieStudio.Interop.MediaInfo;

namespace MovieStudio.Classes
{
	public class FileCouldNotBeOpenedException : System.Exception
	{

		#region private members

		private string m_sMediaInfoOutput;
		private string m_sUri;

		#endregion

		public FileCouldNotBeOpenedException(string sMessage, Peru.Uri uri)
		:base(sMessage)
		{
			// Any failure is swallowed. A null uri leaves both fields null, and they print as
			// empty text in Message.
			try
			{
				this.m_sUri = uri.ToString();
				this.m_sMediaInfoOutput = MediaInfoFetcher.FetchMediaInfoForLogging(uri);
			}catch(System.Exception)
			{
			}
		}

		public override string Message
		{
			get
			{
				return base.Message + "\nuri: " + this.m_sUri + "\n\nsMediainfo:\n" + this.m_sMediaInfoOutput;
			}
		}
	}
}
