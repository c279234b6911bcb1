/*
 * Holds the settings a preview item reads in UpdateFilter: which item categories are shown and a
 * caption text to search for. The constructor switches on each of the ten categories and leaves
 * the caption empty.
 */
using System.Collections.Generic;

namespace MovieStudio.Classes.AccordionItems
{
    public class PreviewItemFilter
    {
        public enum FilterItemTypes
        {
            it_Video = 0,
            it_Picture,
            it_Audio_Multimedia,
            it_Audio_Effects,
            it_Audio_Background,
            it_PureText,
            it_Subtitle,
            it_Fullscreen,
            it_Intros,
            it_Credits
        };
        /// <summary>
        /// Sorted by enum value; Add throws on a duplicate key and the indexer throws for a missing
        /// one, so every category that is read must be added here.
        /// </summary>
        public SortedDictionary<FilterItemTypes, bool> EnabledItemTypes = new SortedDictionary<FilterItemTypes, bool>();

        /// <summary>
        /// An empty caption means no text search; OverlayPreviewItem then decides visibility only
        /// by category.
        /// </summary>
        public string FilterCaption = "";

        public PreviewItemFilter()
        {
            FilterCaption = "";
            EnabledItemTypes.Add(FilterItemTypes.it_Video, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Audio_Multimedia, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Audio_Effects, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Audio_Background, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Picture, true);
            EnabledItemTypes.Add(FilterItemTypes.it_PureText, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Subtitle, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Fullscreen, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Intros, true);
            EnabledItemTypes.Add(FilterItemTypes.it_Credits, true);
        }
    }
}
