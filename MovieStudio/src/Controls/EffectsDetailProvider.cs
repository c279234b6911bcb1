/*
 * Caches the text id and default text of each effect found by an EffectManager scan of two
 * folders, keyed by the effect's relative URI, so callers can look up an effect's display text.
 * Init must run first: it clears the cache and refills it. GetTextIdAndDefault then reads from the
 * cache, giving empty strings for unknown or null URIs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Interop.EffectXml;


namespace MovieStudio.Controls
{
    public class EffectsDetailProvider
    {
        //
        //  attributes
        //
        private Dictionary<Peru.Uri, DataElement> m_aEffects = new Dictionary<Peru.Uri, DataElement>();

        //
        //  constructor/destructor
        //
        public EffectsDetailProvider()
        {
            m_aEffects = new Dictionary<Peru.Uri, DataElement>();
        }

        ~EffectsDetailProvider()
        {
            m_aEffects = null;
        }
        //
        //  public methods
        //
        public void Init(Peru.Uri EffectsPrimaryFolder, Peru.Uri EffectsSecondaryFolder)
        {
            //
            //  clear previous entries
            //
            m_aEffects.Clear();

            //
            //  scan all the effects
            //
            using (EffectManager manager = EffectManager.CreateInstance())
            {
                if (manager != null)
                {
                    // If the manager cannot be created or the scan fails, the cache stays empty
                    // after the Clear above.
                    if(manager.ScanPathes(EffectsPrimaryFolder, EffectsSecondaryFolder))
                    {
                        for (int i = 0; i < manager.GetFilterCount(); i++)
                        {
                            // Each filter object is disposed once its strings and URI have been
                            // copied out.
                            using (EffectXml textPlate = manager.GetFilter(i))
                            {
                                DataElement element = new DataElement();
                                element.TextId = textPlate.GetTextID();
                                element.DefaultText = textPlate.GetDefaultText();
                                // Dictionary.Add throws on a duplicate relative URI, ending Init
                                // with only the earlier entries.
                                m_aEffects.Add(textPlate.GetEffectUriRelative(), element);
                            }
                        }
                    }
                }
            }
                   
        }

        public void GetTextIdAndDefault(Peru.Uri uri, out string sTextId, out string sDefault)
        {            
            // Outputs default to empty strings, so a miss still yields non-null values.
            sTextId = "";
            sDefault = "";
            DataElement element;
            if (uri != null && m_aEffects.TryGetValue(uri, out element) && element != null)
            {
                sTextId = element.TextId;
                sDefault = element.DefaultText;
            }            
        }
        //
        //  private class: DataElement
        //
        private class DataElement
        {
            public string TextId { get; set; }
            public string DefaultText { get; set; }
        }
    }
}
