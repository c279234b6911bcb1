/*
 * Fills a listener with the themes of a folder instead of its files, without any file watching.
 * SetCurrentFolderUri follows the same contract as SimpleDirParser: null clears, the same folder
 * is skipped, and any other folder clears the list, cancels the old fill and starts a background
 * worker. The worker asks ThemeManager for the folder's themes and hands each ThemeXml to the
 * listener together with the worker. The listener must implement IThemeDirParserListener, or
 * nothing is delivered.
 */
using System;
using System.ComponentModel;
using Common;
using MovieStudio.Interop.ThemeXml;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.Classes.AccordionItems
{
	/// <summary>
	/// Specialized directory parser for the <see cref="ThemeManager"/> system
	/// </summary>
	public class ThemesDirParser : IDirParser, IDisposable
	{

		#region private fields

		/// <summary>
		/// Stays null when the object given to SetListener does not implement
		/// IThemeDirParserListener.
		/// </summary>
		private IThemeDirParserListener m_ParserListener;

		private Uri m_ActualUri;

		private BackgroundWorker m_ListFillWorker;

		#endregion

		#region .ctor/.dtor

		/// <summary>
		/// Default .ctor
		/// </summary>
		public ThemesDirParser()
		{
			// init locals
			m_ParserListener = null;
			m_ActualUri = null;

		}

		// .dtor
		~ThemesDirParser()
		{
			Dispose();
		}

		#endregion

		#region public methods



		public void ParserInitInitial()
		{
			m_ActualUri = null;
		}

		#endregion

		#region implementation methods




		public void SetListener(IDirParserListener listener)
		{
			m_ParserListener = listener as IThemeDirParserListener;
		}


		/// <summary>
		/// Returns true only when a new fill was started. Null or an unchanged folder returns
		/// false.
		/// </summary>
		public bool SetCurrentFolderUri(Uri folder)
		{
			if (folder == null)
			{
				if (m_ParserListener != null)
				{
					m_ParserListener.ClearFileList();
				}
				m_ActualUri = folder;
				return false;
			}

			if (m_ActualUri != null)
			{
				if (m_ActualUri.Equals(folder))
				{
					return false;
				}
			}

			if (m_ParserListener != null)
			{
				m_ParserListener.ClearFileList();
			}

			m_ActualUri = folder;

			// The previous worker is only asked to stop. Its completion handler leaves the new
			// worker's reference in place because the sender no longer matches.
			if (m_ListFillWorker != null)
			{
				m_ListFillWorker.CancelAsync();
			}

			m_ListFillWorker = new Common.AshBackgroundWorker();
			m_ListFillWorker.DoWork += new DoWorkEventHandler(FillFileListThread);
			m_ListFillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_ListFillWorker_RunWorkerCompleted);
			m_ListFillWorker.WorkerSupportsCancellation = true;

			startParams param = new startParams();
			param.folder = m_ActualUri;
			param.parserListener = m_ParserListener;

			m_ListFillWorker.RunWorkerAsync(param);

			return true;
		}

		public Uri GetCurrentFolderUri()
		{
			return m_ActualUri;
		}


		/// <summary>
		/// Drops the reference only when the finished worker is still the current one. There is no
		/// watcher to restart here.
		/// </summary>
		private void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (sender == m_ListFillWorker)
			{
				m_ListFillWorker = null;
			}
		}

		private struct startParams
		{
			public Uri folder;
			public IThemeDirParserListener parserListener;
		};

		// thread method
		private void FillFileListThread(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = (BackgroundWorker)sender;
			startParams param = (startParams)e.Argument;
			// The folder and listener come from the snapshot taken when the worker started, not
			// from the fields.
			Uri url = param.folder;
			IThemeDirParserListener dirWatcher = param.parserListener;


			// If no manager is returned for the folder, nothing is added.
			ThemeManager ThemeManager = ThemeManager.Get(url, null);
			if (ThemeManager != null)
			{
				// Themes are added in index order, from 0 to ThemeCount - 1.
				for (int i = 0; i < ThemeManager.ThemeCount; i++)
				{
					ThemeXml themeXml = ThemeManager.GetTheme(i);

					if (dirWatcher != null)
					{
						dirWatcher.AddThemeXmlbasedItem(themeXml, worker);
					}
				}
				ThemeManager = null;
			}
		}

		#endregion

		#region IDisposable Members


		virtual public void Dispose()
		{
			DisposeInstance();
			GC.SuppressFinalize(this);
		}

		#endregion

		protected bool m_bDisposed = false;

		/// <summary>
		/// The Synchronized attribute locks the instance, so concurrent calls are serialized.
		/// m_bDisposed makes later calls no-ops.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected void DisposeInstance()
		{
			if (!m_bDisposed)
			{
				if (m_ListFillWorker != null)
				{
					m_ListFillWorker.CancelAsync();
				}
				m_ListFillWorker = null;


				m_ActualUri = null;
				m_ParserListener = null;
			}

			m_bDisposed = true;
		}


	}
}
