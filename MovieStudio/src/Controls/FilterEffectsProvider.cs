/*
 * Maps a fixed set of FilterEffects to effect descriptions found by scanning two effect folders,
 * keeping one table for the video effects control and one for the timeline. Every public query
 * first calls EnshureInitialize, which scans under a static lock and sorts each EffectXml into the
 * tables by matching its relative URI against a hard-coded list. Callers can then list the allowed
 * effects per destination, turn a URI into an allowed effect, fetch an effect's EffectXml or
 * relative URI, and get its localized name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Interop.EffectXml;
using Ash_Lang2;
using Ash_Lang2.Interop;

namespace MovieStudio.Controls
{
    public class FilterEffectsProvider
    {
        //
        //  attributes
        //
        private Peru.Uri m_EffectsPrimaryFolder;
        private Peru.Uri m_EffectsSecondaryFolder;
        /// <summary>
        /// Both tables are keyed by effect; an effect allowed in both controls holds the same
        /// EffectXml instance in each.
        /// </summary>
        private Dictionary<FilterEffects, EffectXml> m_aEffectsVideoEffectsControl = new Dictionary<FilterEffects, EffectXml>();
        private Dictionary<FilterEffects, EffectXml> m_aEffectsTimeline = new Dictionary<FilterEffects, EffectXml>();

        //
        //  private static attributes
        //
        static private object m_instanceLock = new object();

        //
        //  constructor
        //
        public FilterEffectsProvider(Peru.Uri EffectsPrimaryFolder, Peru.Uri EffectsSecondaryFolder)
        {
            m_EffectsPrimaryFolder = EffectsPrimaryFolder;
            m_EffectsSecondaryFolder = EffectsSecondaryFolder;
        }

        //
        //  protected method
        //
        protected void EnshureInitialize()
        {
            // The lock is static, so it is shared by all providers: initialization of different
            // instances is serialized, not just concurrent calls on one.
            lock (m_instanceLock) // prevent concurrent initialization
            {
                // The timeline table is the only done marker. If the scan leaves it empty, for
                // example when the manager is missing or the scan fails, every later call scans
                // again.
                if (m_aEffectsTimeline.Count > 0)
                {
                    return;
                }
                
                //
                //  scan all the effects
                //
                using (EffectManager manager = EffectManager.CreateInstance())
                {
                    if (manager != null)
                    {
                        if(manager.ScanPathes(m_EffectsPrimaryFolder, m_EffectsSecondaryFolder))
                        {
                            for (int i = 0; i < manager.GetFilterCount(); i++)
                            {
                                // Matching objects are kept in the tables, so the result is not
                                // wrapped in using here.
                                this.CheckXmlToFeatureList(manager.GetFilter(i));
                            }
                        }
                    }
                }
            }
        }

        //
        //  public methods
        //
        public List<FilterEffects> GetFilterEffectsForControl(EffectDestinationControl destinationControl)
        {
            EnshureInitialize();
            // return list only for control
            List<FilterEffects> elemList = new List<FilterEffects>();
            // The video effects list starts with FilterEffects.None so that choice comes first,
            // while the timeline list has no None entry. The order after that follows dictionary
            // enumeration.
            if (destinationControl == EffectDestinationControl.VideoEffectsControl)
            {
                elemList.Add(FilterEffects.None);
                foreach (KeyValuePair<FilterEffects, EffectXml> entry in this.m_aEffectsVideoEffectsControl)
                {
                    elemList.Add(entry.Key);
                }
                return elemList;
            }
            foreach (KeyValuePair<FilterEffects, EffectXml> entry in this.m_aEffectsTimeline)
            {
                elemList.Add(entry.Key);
            }

            return elemList;
        }

        public FilterEffects ConvertUriToAllowedEffectFilterId(Peru.Uri uri, EffectDestinationControl destinationControl)
        {
            EnshureInitialize();
            // Unknown URIs and effects not allowed for the destination both give None. Example: a
            // URI found only in the timeline table, asked for the video effects control, returns
            // None.
            FilterEffects nFilterFeature = this.ConvertUriToEffectFilterId(uri);
            if (destinationControl == EffectDestinationControl.VideoEffectsControl)
            {
                if (!m_aEffectsVideoEffectsControl.ContainsKey(nFilterFeature))
                {
                    return FilterEffects.None;
                }
            }
            else
            {
                if (!m_aEffectsTimeline.ContainsKey(nFilterFeature))
                {
                    return FilterEffects.None;
                }
            }
            return nFilterFeature;
        }

        public EffectXml GetEffectXml(FilterEffects nFilterFeature, EffectDestinationControl destinationControl)
        {
            EnshureInitialize();
            // Returns null rather than None when the effect is missing for that destination. None
            // itself is never a key, so asking for it also returns null.
            if (destinationControl == EffectDestinationControl.VideoEffectsControl)
            {
                if (!m_aEffectsVideoEffectsControl.ContainsKey(nFilterFeature))
                {
                    return null;  // happens if it is not allowed to select video effect
                }
                return m_aEffectsVideoEffectsControl[nFilterFeature];
            }
            if (!m_aEffectsTimeline.ContainsKey(nFilterFeature))
            {
                return null;  // happens if it is not allowed to select timeline effect
            }
            
            return m_aEffectsTimeline[nFilterFeature];
        }

        /// <summary>
        /// Same lookup as GetEffectXml but returns the relative URI, whose ToString is for example
        /// coloradjust/effect.xml for Color on the timeline.
        /// </summary>
        public Peru.Uri GetEffectShaderUri(FilterEffects nFilterFeature, EffectDestinationControl destinationControl)
        {
            EnshureInitialize();
            if (destinationControl == EffectDestinationControl.VideoEffectsControl)
            {
                if (!m_aEffectsVideoEffectsControl.ContainsKey(nFilterFeature))
                {
                    return null;  // happens if it is not allowed to select video effect
                }
                
                return m_aEffectsVideoEffectsControl[nFilterFeature].GetEffectUriRelative();
            }
            else
            {
                if (!m_aEffectsTimeline.ContainsKey(nFilterFeature))
                {
                    return null;  // happens if it is not allowed to select timeline effect
                }
                return m_aEffectsTimeline[nFilterFeature].GetEffectUriRelative();
            }
        }

        //
        //  private methods
        //
        private bool CheckXml(EffectXml xml, string sRelativeUri, FilterEffects nFilterFeature, EffectDestinationControl allowedControl)
        {
            // Matching compares the relative URI's ToString with sRelativeUri using
            // String.CompareTo, which is case-sensitive and uses the current culture.
            if (xml.GetEffectUriRelative().ToString().CompareTo(sRelativeUri) == 0)
            {
                // allowedControl is tested as bit flags, so one call can fill both tables. The
                // indexer overwrites an existing entry, so a later object with the same URI
                // replaces the earlier one.
                if ((allowedControl & EffectDestinationControl.VideoEffectsControl) == EffectDestinationControl.VideoEffectsControl)
                {
                    m_aEffectsVideoEffectsControl[nFilterFeature] = xml;
                }
                if ((allowedControl & EffectDestinationControl.EffectsTimeline) == EffectDestinationControl.EffectsTimeline)
                {
                    m_aEffectsTimeline[nFilterFeature] = xml;
                }

                // A URI match returns true even if no flag matched, which stops
                // CheckXmlToFeatureList from trying further names.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search by Equals on the relative URI, timeline table first; effects found in
        /// neither table give None.
        /// </summary>
        private FilterEffects ConvertUriToEffectFilterId(Peru.Uri uri)
        {
            foreach (KeyValuePair<FilterEffects, EffectXml> entry in m_aEffectsTimeline)
            {
                if(entry.Value.GetEffectUriRelative().Equals(uri))
                {
                    return entry.Key;
                }
            }

            foreach (KeyValuePair<FilterEffects, EffectXml> entry in m_aEffectsVideoEffectsControl)
            {
                if (entry.Value.GetEffectUriRelative().Equals(uri))
                {
                    return entry.Key;
                }
            }

            return MovieStudio.Controls.FilterEffects.None;
        }

        //
        //  public helper function FilterEffectsToString
        //
        public string FilterEffectsToString(FilterEffects effect)
        {
            EnshureInitialize();
            // The name comes from the timeline entry if there is one, otherwise from the video
            // entry; either way the effect's text id is resolved with its default text as the
            // fallback. Anything unknown, including None, gets the localized None label.
            if (m_aEffectsTimeline.ContainsKey(effect))
            {                
                return AshLangManager.GetLocalString(m_aEffectsTimeline[effect].GetTextID(), 
                                                        m_aEffectsTimeline[effect].GetDefaultText());
            }
            if (m_aEffectsVideoEffectsControl.ContainsKey(effect))
            {
                return AshLangManager.GetLocalString(m_aEffectsVideoEffectsControl[effect].GetTextID(),
                                                        m_aEffectsVideoEffectsControl[effect].GetDefaultText());
                
            }
            return AshLangManager.GetLocalString("MovieStudio.utils.ShaderEffect.None", "None");
        }

        /// <summary>
        /// Tries each known relative URI in turn and stops at the first match; an EffectXml that
        /// matches none of them is not stored. Color and Sharpen go to the timeline only, and the
        /// rest go to both controls.
        /// </summary>
        private void CheckXmlToFeatureList(EffectXml xml)
        {
            if (CheckXml(xml, "coloradjust/effect.xml", FilterEffects.Color, EffectDestinationControl.EffectsTimeline))
            {
                return;
            }
            if(CheckXml(xml, "sharpen/effect.xml", FilterEffects.Sharpen, EffectDestinationControl.EffectsTimeline))
            {
                return;
            }
            if (CheckXml(xml, "oldmovie/effect.xml", FilterEffects.OldMovie, 
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            if (CheckXml(xml, "greyscale/effect.xml", FilterEffects.Greyscale, EffectDestinationControl.BothControls))
            {
                return;
            }
            if(CheckXml(xml, "sepia/effect.xml", FilterEffects.Sepia,
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            if (CheckXml(xml, "inversecolor/effect.xml", FilterEffects.Inverse,
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            if (CheckXml(xml, "linoleum/effect.xml", FilterEffects.Linoleum,
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            if (CheckXml(xml, "nightvision/effect.xml", FilterEffects.Nightvision,
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            if (CheckXml(xml, "tvset/effect.xml", FilterEffects.Tvset,
                                        EffectDestinationControl.BothControls))
            {
                return;
            }
            CheckXml(xml, "water/effect.xml", FilterEffects.Water,
                                        EffectDestinationControl.BothControls);
        }
    
    }// end class FilterEffectsProvider
}
