/*
 * Feeds a list of URIs, one at a time on a background worker, to a listener that builds an item
 * from each. Callers clear with ParserInitInitial, append URIs with addUriList, then call Start.
 * Start clears the listener's list, asks any running worker to cancel, and runs FillFileListThread
 * over a copy of the URIs. The thread checks for cancellation before each URI, skips null entries,
 * and calls OnParserCompleted only when it got through the whole list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Ash = Ash_Lang2;

using Common;

using Peru;
using Uri = Peru.Uri;


using EfXml = MovieStudio.Interop.EffectXml;
using ThXml = MovieStudio.Interop.ThemeXml;

namespace MovieStudio.Classes.AccordionItems
{
	public class UriListParser : IUriListParser
	{
		/// <summary>
		/// Accumulates across addUriList calls until ParserInitInitial or Dispose clears it;
		/// duplicates are kept and each is handed to the listener.
		/// </summary>
		protected List<Uri> m_aUris = new List<Uri>();

		private IUriListParserListener m_ParserListener;
		private BackgroundWorker m_ListFillWorker;

		/// <summary>
		/// Snapshot for the worker thread, so later changes to m_aUris do not reach a pass already
		/// running.
		/// </summary>
		struct startParams
		{
			public List<Uri> aUris;
			public IUriListParserListener parserListener;
		}

		#region public functions

		public UriListParser()
		{
			m_ParserListener = null;
		}

		~UriListParser()
		{
			Dispose();
		}

		public void ParserInitInitial()
		{
			if (m_ParserListener != null)
				m_ParserListener.ClearFileList();

			m_aUris.Clear();
		}

		public void SetListener(IUriListParserListener listener)
		{
			m_ParserListener = listener;
		}

		public void addUriList(List<Uri> uriList)
		{
			m_aUris.AddRange(uriList);
		}

		public void Start()
		{
			if (m_ParserListener != null)
				m_ParserListener.ClearFileList();


			// A previous worker is only signalled. Its completion handler sees it is no longer
			// current and will not clear the new worker.
			if (m_ListFillWorker != null)
			{
				m_ListFillWorker.CancelAsync();
			}

			m_ListFillWorker = new AshBackgroundWorker();
			m_ListFillWorker.DoWork += new DoWorkEventHandler(FillFileListThread);
			m_ListFillWorker.RunWorkerCompleted +=
				 new RunWorkerCompletedEventHandler(m_ListFillWorker_RunWorkerCompleted);
			m_ListFillWorker.WorkerSupportsCancellation = true;

			startParams args;

			args.aUris = new List<Uri>(m_aUris);
			args.parserListener = m_ParserListener;

			m_ListFillWorker.RunWorkerAsync(args);
		}
		#endregion

		#region private functions

		/// <summary>
		/// Clears the field only for the current worker, so a cancelled older run leaves a newer
		/// one in place.
		/// </summary>
		void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (m_ListFillWorker == sender)
				m_ListFillWorker = null;
		}

		/// <summary>
		/// Hands each theme found for the URI pair to the listener, returning false when
		/// cancellation is seen between themes and true otherwise.
		/// </summary>
		bool Thread_CollectThemebasedItems(
			Uri primaryUri,
			Uri secondaryUri,
			IMixedThemeEffectOverlayParserListener parserlistener,
			BackgroundWorker w)
		{
			ThXml.ThemeManager Themes = ThXml.ThemeManager.Get(primaryUri, secondaryUri);

			if (Themes != null)
			{
				for (int nInd = 0; nInd < Themes.ThemeCount; nInd++)
				{
					if (w != null && w.CancellationPending == true)
						return false;

					ThXml.ThemeXml themexml = Themes.GetTheme(nInd);
					parserlistener.AddThemeXmlbasedItem(themexml, w);
				}

				Themes = null;
			}
			return true;
		}

		/// <summary>
		/// Scans the pair with a fresh effect manager, which is disposed on every exit, and
		/// forwards each filter. A failed scan still returns true.
		/// </summary>
		bool Thread_CollectEffectFilterbasedItems(
			Uri primaryUri,
			Uri secondaryUri,
			IMixedThemeEffectOverlayParserListener parserlistener,
			BackgroundWorker w)
		{
			using (EfXml.EffectManager EffectManager = EfXml.EffectManager.CreateInstance())
			{

				if (EffectManager != null
					&& EffectManager.ScanPathes(primaryUri, secondaryUri))
				{
					for (int nIndex = 0; nIndex < EffectManager.GetFilterCount(); nIndex++)
					{
						if (w != null && w.CancellationPending == true)
							return false;

						EfXml.EffectXml effectxml = EffectManager.GetFilter(nIndex);

						if (parserlistener != null)
						{
							parserlistener.AddEffectXmlbasedItem(effectxml, w);
						}
					}
				}
			}
			return true;
		}

		bool Thread_CollectEffectTransitionbasedItems(
			Uri primaryUri,
			Uri secondaryUri,
			IMixedThemeEffectOverlayParserListener parserlistener,
			BackgroundWorker w)
		{
			using (EfXml.EffectManager EffectManager = EfXml.EffectManager.CreateInstance())
			{

				if (EffectManager != null
					&& EffectManager.ScanPathes(primaryUri, secondaryUri))
				{
					for (int nIndex = 0; nIndex < EffectManager.GetTransitionCount(); nIndex++)
					{
						if (w != null && w.CancellationPending == true)
							return false;

						EfXml.EffectXml effectxml = EffectManager.GetTransition(nIndex);
						if (parserlistener != null)
							parserlistener.AddEffectXmlbasedItem(effectxml, w);
					}
				}
			}
			return true;

		}


		void FillFileListThread(Object sender, DoWorkEventArgs e)
		{
			BackgroundWorker w = (BackgroundWorker)sender;
			startParams args = (startParams)e.Argument;

			List<Uri> aUris = new List<Uri>(args.aUris);
			IUriListParserListener parserListener = args.parserListener;

			if (parserListener == null)
				return;

			for (int nInd = 0; nInd < aUris.Count; nInd++)
			{
				// Returning here marks the result as cancelled and skips OnParserCompleted.
				if (w.CancellationPending == true)
				{
					e.Cancel = true;
					return;
				}

				// Forces a full collection before every URI and blocks this thread until pending
				// finalizers have run.
				GC.Collect();
				GC.WaitForPendingFinalizers();

				if (aUris[nInd] != null && parserListener != null)
					parserListener.AddUribasedItem(aUris[nInd], w);
			}

			parserListener.OnParserCompleted();
		}

		#endregion

		#region IDispose

		private bool m_bDisposed = false;

		public virtual void Dispose()
		{
			DisposeInstance();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Synchronized locks the instance against concurrent calls from Dispose and the finalizer;
		/// the flag makes later calls do nothing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected void DisposeInstance()
		{
			if (!m_bDisposed)
			{
				if (m_ListFillWorker != null)
				{
					m_ListFillWorker.CancelAsync();
				}
				m_ListFillWorker = null;

				m_aUris.Clear();

				m_ParserListener = null;
			}
			m_bDisposed = true;
		}

		#endregion
	}
}
