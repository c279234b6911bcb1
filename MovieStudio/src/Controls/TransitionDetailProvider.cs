/*
 * Builds a map from each transition effect's relative URI to its text ID, default text and
 * 96-pixel icon URI, then answers name and icon queries from it. Init fills the map from an
 * EffectManager scan of two folders, starting from an empty map on each call. Lookups find nothing
 * until Init has run.
 */
using System.Collections.Generic;
using Peru;
using MovieStudio.Classes;

using MovieStudio.Interop.EffectXml;


namespace MovieStudio.Controls
{
	/// <summary>
	/// Transition Detail Provider.
	/// Reads all effect XML files found in PrimaryFolder and SecondaryFolder.
	/// Can be used to query any useful information for transition filter effects.
	/// </summary>
	public class TransitionDetailProvider
	{
		private class DataElement
		{
			public string TextId { get; set;}
			public string DefaultText { get; set; }
			public Uri IconUIri96 { get; set; }

			public DataElement() { }
		};

		public TransitionDetailProvider()
		{
			m_aEffects = new Dictionary<Uri, DataElement>();
		}

		~TransitionDetailProvider()
		{
			m_aEffects = null;
		}

		public void Init(Uri EffectsPrimaryFolder, Uri EffectsSecondaryFolder)
		{
			m_aEffects.Clear();

			using (EffectManager xEffectManager = EffectManager.CreateInstance())
			{
				// If no manager is created or the scan fails, the map stays empty and every lookup
				// misses.
				if (xEffectManager != null && xEffectManager.ScanPathes(EffectsPrimaryFolder, EffectsSecondaryFolder))
				{
					for (int i = 0; i < xEffectManager.GetTransitionCount(); ++i)
					{
						using (EffectXml xEffectXml = xEffectManager.GetTransition(i))
						{
							DataElement element = new DataElement();
							element.TextId = xEffectXml.GetTextID();
							element.DefaultText = xEffectXml.GetDefaultText();
							element.IconUIri96 = xEffectXml.GetIconURIForSize(96);
							// Dictionary.Add throws ArgumentException if two transitions report
							// the same relative URI.
							m_aEffects.Add(xEffectXml.GetEffectUriRelative(), element);
						}
					}
				}
			}
		}

		public string GetLocalizedName(Uri uri)
		{
			DataElement element;
			m_aEffects.TryGetValue(uri, out element);
			// An unknown URI yields "" here and null from GetIconUri96; a known one passes its
			// text ID and default text to GetLocalString.
			if (element == null)
			{
				return "";
			}

			return Ash_Lang2.AshLangManager.GetLocalString(element.TextId, element.DefaultText);
		}

		public Uri GetIconUri96(Uri uri)
		{
			DataElement element;
			m_aEffects.TryGetValue(uri, out element);
			if (element == null)
			{
				return null;
			}

			return element.IconUIri96;
		}

		private Dictionary<Uri, DataElement> m_aEffects = new Dictionary<Uri, DataElement>();
	}
}
