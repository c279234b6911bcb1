/*
 * Collects themes, video filters, transitions, overlay types and theme-based audio entries in the
 * background and hands each one to a listener. Callers reset with ParserInitInitial, register
 * pairs of primary and secondary URIs with a parser type through addUriPair, then call Start.
 * Start snapshots the lists and runs FillFileListThread on a new cancellable worker. That thread
 * walks the pairs in order, dispatches each to the collector for its type, stops at the first
 * collector that sees cancellation, and then calls OnParserCompleted even after a cancellation. A
 * restart asks any running worker to cancel and clears the listener's list first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Ash = Ash_Lang2;
using EfXml = MovieStudio.Interop.EffectXml;
using ThXml = MovieStudio.Interop.ThemeXml;

using Common;

using Peru;
using Uri = Peru.Uri;



namespace MovieStudio.Classes.AccordionItems
{
	public class ThemesEffectsOverlayParser : IMultipleFolderDirParser
	{
		/// <summary>
		/// Snapshot handed to the background worker, so the run does not read the parser's own
		/// lists while ParserInitInitial or addUriPair may change them.
		/// </summary>
		private struct startParams
		{
			public List<Uri> aUris;
			public List<ParserType> aParsterTypes;
			public IMixedThemeEffectOverlayParserListener parserListener;
		}

		/// <summary>
		/// pt_unknown has no branch in FillFileListThread, so a pair of that type is passed over.
		/// </summary>
		public enum ParserType
		{
			pt_unknown,
			pt_Themes,
			pt_Effects_Transitions,
			pt_Effects_Filter,
			pt_Overlays,
			pt_AudioEffects_SurpriseMe,
		}

		/// <summary>
		/// Flat list with two entries per registered pair: the primary URI at an even index and the
		/// secondary right after it. m_aParserTypes holds one entry per pair, so type i matches
		/// URIs 2i and 2i+1.
		/// </summary>
		protected List<Uri> m_aUris = new List<Uri>();

		protected List<ParserType> m_aParserTypes = new List<ParserType>();

		private IMixedThemeEffectOverlayParserListener m_ParserListener;

		/// <summary>
		/// Worker of the latest Start; it is set back to null when that same worker completes, or
		/// on dispose.
		/// </summary>
		private BackgroundWorker m_ListFillWorker;

		#region public functions

		public ThemesEffectsOverlayParser()
		{
			m_ParserListener = null;
		}

		/// <summary>
		/// The finalizer falls back to Dispose, which cancels the worker and drops the listener.
		/// </summary>
		~ThemesEffectsOverlayParser()
		{
			Dispose();
		}

		public void ParserInitInitial()
		{
			if (m_ParserListener != null)
				m_ParserListener.ClearFileList();

			m_aUris.Clear();
			m_aParserTypes.Clear();
		}

		/// <summary>
		/// A listener that does not implement the mixed interface becomes null. Start then skips
		/// ClearFileList, and the worker returns at once without any callback.
		/// </summary>
		public void SetListener(IDirParserListener listener)
		{
			m_ParserListener = listener as IMixedThemeEffectOverlayParserListener;
		}

		/// <summary>
		/// Overlay pairs are still stored as two URIs, which keeps the pair indexing aligned with
		/// m_aParserTypes.
		/// </summary>
		public void addUriPair(Uri primaryUri, Uri secondaryUri, ParserType type)
		{
			m_aUris.Add(primaryUri);
			m_aUris.Add(secondaryUri);
			m_aParserTypes.Add(type);
		}

		public void Start()
		{
			if (m_ParserListener != null)
				m_ParserListener.ClearFileList();

			// The old worker is only asked to cancel, not awaited. It stops at its next
			// cancellation check, and its completion handler leaves the field alone because it no
			// longer matches.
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
			args.aParsterTypes = new List<ParserType>(m_aParserTypes);
			args.parserListener = m_ParserListener;
			m_ListFillWorker.RunWorkerAsync(args);
		}
		#endregion

		#region private functions

		/// <summary>
		/// Clears the field only if the finishing worker is the current one, so a cancelled older
		/// run cannot null out a newer worker.
		/// </summary>
		private void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (m_ListFillWorker == sender)
				m_ListFillWorker = null;
		}

		/// <summary>
		/// Returns false only when cancellation is seen between themes; a missing theme manager
		/// counts as success with nothing added.
		/// </summary>
		private bool Thread_CollectThemebasedItems(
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

		private bool Thread_CollectEffectFilterbasedItems(
			Uri primaryUri,
			Uri secondaryUri,
			IMixedThemeEffectOverlayParserListener parserlistener,
			BackgroundWorker w)
		{
			// The effect manager is disposed on every exit, including the early return on
			// cancellation. A failed scan adds nothing and still returns true.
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

		private bool Thread_CollectEffectTransitionbasedItems(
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

		/// <summary>
		/// Adds one entry per OverlayType value, in declaration order; it takes no URIs and does
		/// not check cancellation.
		/// </summary>
		private void Thread_CollectOverlaybasedItems(
			IMixedThemeEffectOverlayParserListener parserlistener)
		{
			foreach (OverlayPreviewItem.OverlayType type in Enum.GetValues(typeof(OverlayPreviewItem.OverlayType)))
			{
				m_ParserListener.AddOverlaybasedItem(type);
			}
		}

		/// <summary>
		/// Walks the themes of the pair the same way as Thread_CollectThemebasedItems, handing each
		/// whole ThemeXml to AddThemeXmlbasedItem.
		/// </summary>
		private bool Thread_CollectSurpriseMeAudioEffects(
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

		private void FillFileListThread(Object sender, DoWorkEventArgs e)
		{
			BackgroundWorker w = (BackgroundWorker)sender;
			startParams args = (startParams)e.Argument;

			List<Uri> aUris = new List<Uri>(args.aUris);
			List<ParserType> aParserTypes = new List<ParserType>(args.aParsterTypes);
			IMixedThemeEffectOverlayParserListener parserListener = args.parserListener;

			if (parserListener == null)
				return;

			// Example: three pairs give six URIs and three iterations, and pair 1 reads URIs 2 and
			// 3.
			for (int nInd = 0; nInd < aUris.Count / 2; nInd++)
			{
				if (aParserTypes[nInd] == ParserType.pt_Overlays)
				{
					Thread_CollectOverlaybasedItems(parserListener);
				}
				else
				if (aParserTypes[nInd] == ParserType.pt_Themes)
				{
					if (!Thread_CollectThemebasedItems(
							aUris[nInd * 2], aUris[nInd * 2 + 1],
							parserListener, w))
					{
						// Marks the worker result as cancelled; the break skips the remaining
						// pairs, but OnParserCompleted still follows.
						e.Cancel = true;
						break;
					}
				}
				else if (aParserTypes[nInd] == ParserType.pt_Effects_Filter)
				{
					if (!Thread_CollectEffectFilterbasedItems(
							aUris[nInd * 2], aUris[nInd * 2 + 1],
							parserListener, w))
					{
						e.Cancel = true;
						break;
					}
				}
				else if (aParserTypes[nInd] == ParserType.pt_Effects_Transitions)
				{
					if (!Thread_CollectEffectTransitionbasedItems(
							aUris[nInd * 2], aUris[nInd * 2 + 1],
							parserListener, w))
					{
						e.Cancel = true;
						break;
					}
				}
				else if (aParserTypes[nInd] == ParserType.pt_AudioEffects_SurpriseMe)
				{
					if (!Thread_CollectSurpriseMeAudioEffects(
							aUris[nInd * 2], aUris[nInd * 2 + 1],
							parserListener, w))
					{
						e.Cancel = true;
						break;
					}
				}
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
		/// Synchronized locks the instance, so calls from user code and from the finalizer thread
		/// cannot run the body at the same time; the flag makes later calls do nothing.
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
