/*
 * Maps effect-filter feature bits to effect descriptions. Init clears the map and scans a folder
 * through EffectManager. It stores each filter whose relative URI equals one of six effect.xml
 * paths when that feature's bit is set in the mask. It then adds null entries for the five
 * built-in features whose bits are set. EffectAvailable reports every key, null ones included,
 * while GetEffectShaderUri returns a URI only for keys backed by a scanned file.
 */
using System;
using System.Collections.Generic;
using MovieStudio.Interop.EffectXml;
using Peru;
using MovieStudio.Interop;
using Uri = Peru.Uri;


namespace MovieStudio.Controls
{
    public class FilterEffectsProvider
    {
        /// <summary>
        /// The key is a feature bit value; a null value marks a feature that is available but has
        /// no effect file.
        /// </summary>
        private Dictionary<long, EffectXml> m_aEffects = new Dictionary<long, EffectXml>();


        public FilterEffectsProvider()
        {
        }  

        /// <summary>
        /// Scan EffectFolder to provide EffectXml instances
        /// </summary>
        /// <param name="EffectsFolder">Folder to scan for effect folders that contain effect.xml files</param>
        public void Init(Uri EffectsFolder,long nEffectFilterFeatures)
        {
            // Cleared so calling Init again with another folder or mask leaves no old entries.
            m_aEffects.Clear();


            // If the manager can't be created or the scan fails, only the built-in entries below
            // are added.
            EffectManager manager = EffectManager.CreateInstance();
            if (manager != null)
            {
                if (manager.ScanPath(EffectsFolder))
                {
                    for (int i = 0; i < manager.GetFilterCount(); i++)
                    {
                        EffectXml filter = manager.GetFilter(i);


                        // Filters matching none of the known paths are ignored.
                        CheckXmlToFeatureList(filter,nEffectFilterFeatures);                       
                    }
                }
            }

            // A mask with the Speed and Sepia bits and a scanned sepia/effect.xml leaves two keys:
            // Sepia mapped to its xml and Speed mapped to null.
            if ((nEffectFilterFeatures & FeatureStructDefines.nEffectFilterNormalize) > 0)
                m_aEffects[FeatureStructDefines.nEffectFilterNormalize] = null;
            if ((nEffectFilterFeatures & FeatureStructDefines.nEffectFilterSpeed) > 0)
                m_aEffects[FeatureStructDefines.nEffectFilterSpeed] = null;
            if ((nEffectFilterFeatures & FeatureStructDefines.nEffectFilterVolume) > 0)
                m_aEffects[FeatureStructDefines.nEffectFilterVolume] = null;
            if ((nEffectFilterFeatures & FeatureStructDefines.nEffectFilterRotation) > 0)
                m_aEffects[FeatureStructDefines.nEffectFilterRotation] = null;
            if ((nEffectFilterFeatures & FeatureStructDefines.nEffectFilterFlip) > 0)
                m_aEffects[FeatureStructDefines.nEffectFilterFlip] = null;
        }

        /// <summary>
        /// Get the URI of the shader associated with the specificied feature.
        /// Return null if not exists
        /// </summary>
        /// <param name="nFilterFeature"></param>
        /// <returns></returns>
        public Uri GetEffectShaderUri(long nFilterFeature)
        {
            // Null both for unknown features and for features stored with a null entry.
            if (!m_aEffects.ContainsKey(nFilterFeature))
                return null;
            EffectXml xml = m_aEffects[nFilterFeature];
            if (xml == null)
                return null;
            // For a stored entry this is the relative URI that matched in CheckXml, such as
            // "sepia/effect.xml".
            Uri UriXml = xml.GetEffectUriRelative();    
            return UriXml;
        }

        /// <summary>
        /// Check if an effect exists for this feature.
        /// </summary>
        /// <param name="nFilterFeature"></param>
        /// <returns></returns>
        public bool EffectAvailable(long nFilterFeature)
        {
            // Also true for the built-in features stored with null.
            return m_aEffects.ContainsKey(nFilterFeature);
        }

        private bool CheckXml(EffectXml xml,string sRelativeUri, long nFilterFeature,long nAvailableFilters)
        {
            Uri UriXml = xml.GetEffectUriRelative();    
            string sUriXml = UriXml.ToString();

            // The whole string must match under a culture-sensitive, case-sensitive comparison, so
            // "Sepia/effect.xml" does not match.
            if ((sUriXml.CompareTo(sRelativeUri) == 0))
            {
                // If the path matches but the feature's bit isn't in the mask, nothing is stored
                // and false is returned.
                if ((nAvailableFilters & nFilterFeature) > 0)
                {
                    // A later filter with the same path replaces an earlier one.
                    m_aEffects[nFilterFeature] = xml;
                    return true;
                }
            }
            return false;
        }

        private void CheckXmlToFeatureList(EffectXml xml, long nAvailableFilters)
        {
            // Each path belongs to one feature, so the early returns only skip checks that can't
            // match once a filter is stored.
            if (CheckXml(xml,"coloradjust/effect.xml", FeatureStructDefines.nEffectFilterColor, nAvailableFilters))
                return;
            if (CheckXml(xml,"sharpen/effect.xml", FeatureStructDefines.nEffectFilterSharpen, nAvailableFilters))
                return;
            if (CheckXml(xml,"oldmovie/effect.xml", FeatureStructDefines.nEffectFilterOldMovie, nAvailableFilters))
                return;
            if (CheckXml(xml,"greyscale/effect.xml", FeatureStructDefines.nEffectFilterGreyscale, nAvailableFilters))
                return;
            if (CheckXml(xml,"sepia/effect.xml", FeatureStructDefines.nEffectFilterSepia, nAvailableFilters))
                return;
            if (CheckXml(xml,"inversecolor/effect.xml", FeatureStructDefines.nEffectFilterInverse, nAvailableFilters))
                return;       
        }


    }
}
