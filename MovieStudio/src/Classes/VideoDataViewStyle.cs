/*
 * Pairs a ViewStyle value with a style name and a panel style name, all set in the constructor and
 * writable afterwards; ViewStyleToImageSourceConverter maps the same ViewStyle values to icons.
 */
namespace MovieStudio.Classes
{
    public class VideoDataViewStyle
    {
        public VideoDataViewStyle(ViewStyle style, string stylename, string panelStyleName)
        {
            Style = style;
            Stylename = stylename;
            PanelStyleName = panelStyleName;
        }

        public ViewStyle Style { get; set; }

        public string Stylename { get; set; }

        public string PanelStyleName { get; set; }

        public enum ViewStyle
        {
            vs_smallitem,          // small items
            vs_largeitem,          // large items
            vs_list,               // list
            vs_detailed,           // detailed
        }
    }
}
