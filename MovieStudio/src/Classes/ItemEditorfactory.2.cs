/*
 * Chooses the editor control for a timeline item from its runtime type and the editor mode. In
 * normal mode, text items and the two themed text item kinds get a text editor that works on a
 * clone of the item. In video-effect mode, video items get an effects control bound to the item
 * itself and to the main window's effects provider.
 */
using Amf2_Mediainfo.Interop;
using Common;
using Common.Logging;
using MovieStudio.Controls;
using Peru;
using VideoPreview;
using VideoPreviewEx;
using MovieStudio.Interop.ItemData;
using ThemePack2.Interop;

namespace MovieStudio.Classes
{
    public class ItemEditorfactory
    {
        public static ItemEditControl CreateItemEditor(VideoEditorMode Mode, ItemData item, ItemEditControlListener listener)
        {
            TextItemData titleItem = item as TextItemData;
            if (titleItem != null && Mode == VideoEditorMode.vem_Normal)
                return new TextItemEditControl(item.Clone(false), listener);
            ThemeItemDataSubtitleWithText subtitleItem = item as ThemeItemDataSubtitleWithText;
            if (subtitleItem != null && Mode == VideoEditorMode.vem_Normal)
                return new TextItemEditControl(subtitleItem.Clone(false), listener);
            ThemeItemDataBackgroundWithText bgItem = item as ThemeItemDataBackgroundWithText;
            if (bgItem != null && Mode == VideoEditorMode.vem_Normal)
                return new TextItemEditControl(bgItem.Clone(false), listener);
            VideoItemData videoItem = item as VideoItemData;
            if (videoItem != null && Mode == VideoEditorMode.vem_VideoEffect)
                return new VideoEffectsControl(item, listener, MainWindow.Instance.GetEffectsProvider());

            // Any other pairing of type and mode returns null, for example a text item in
            // video-effect mode, so callers must handle a missing editor.
            return null;
        }
    }
}
