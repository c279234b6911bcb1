/*
 * Picks an editor control for an item from the item's runtime type and the preview's editor mode.
 * The checks run in a fixed order and the first match wins; when none applies, the result is null.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    public class ItemEditorfactory
    {
        /// <summary>
        /// In vem_Normal mode, text items and the two theme items with text get a
        /// TextItemEditControl on a Clone(false) copy with duration hidden. Audio, video and video
        /// effect items are passed as the same instance. A null item fails every as test and yields
        /// null.
        /// </summary>
        public static ItemEditControl CreateItemEditor(VideoPreviewEx.VideoEditorMode Mode, ItemData item, ItemEditControlListener listener)
        {
            if (item as TextItemData != null && Mode == VideoPreviewEx.VideoEditorMode.vem_Normal)
            {
                return new TextItemEditControl(item.Clone(false), listener) { ViewMode = TextItemEditControl.ViewModes.AllExceptDuration};
            }

            ThemeItemDataSubtitleWithText themeSubtitleItem = item as ThemeItemDataSubtitleWithText;
            if (themeSubtitleItem != null && Mode == VideoPreviewEx.VideoEditorMode.vem_Normal)
            {
                return new TextItemEditControl(themeSubtitleItem.Clone(false), listener) { ViewMode = TextItemEditControl.ViewModes.AllExceptDuration};
            }
            ThemeItemDataBackgroundWithText themeBackgroundItem = item as ThemeItemDataBackgroundWithText;
            if (themeBackgroundItem != null && Mode == VideoPreviewEx.VideoEditorMode.vem_Normal)
            {
                return new TextItemEditControl(themeBackgroundItem.Clone(false), listener) { ViewMode = TextItemEditControl.ViewModes.AllExceptDuration};
            }

            if (item as AudioItemData != null && Mode == VideoPreviewEx.VideoEditorMode.vem_AudioEffects)
            {
                // MainWindow.Instance is read only in the branches that need the effects provider,
                // so it must be set whenever one of these editors is created.
                return new AudioEffectsControl(item, listener, MainWindow.Instance.GetEffectsProvider());
            }

            VideoItemData videoItem = item as VideoItemData;
            if (videoItem != null && Mode == VideoPreviewEx.VideoEditorMode.vem_AllVideoEffects)
            {
                 return new VideoEffectsControl(item, listener);         
            }

            if (videoItem != null && Mode == VideoPreviewEx.VideoEditorMode.vem_AudioEffects)
            {
                return new AudioEffectsControl(item,  listener, MainWindow.Instance.GetEffectsProvider());         
            }

            if (videoItem != null && Mode == VideoPreviewEx.VideoEditorMode.vem_Subtitles)
            {
                return new SubtitleControl(item, listener);
            }
            // A video effect item gets an editor only when its filter type fits the mode: color
            // correction types in vem_VideoColor, sharpen types in vem_VideoSharpen. Any other
            // pairing falls through to null.
            VideoEffectItemData effectItem = item as VideoEffectItemData;
            if (effectItem != null)
            {
                if (utils.IsVideoColorCorrectionEffect((Controls.FilterEffects) effectItem.FilterEffectType) && Mode == VideoPreviewEx.VideoEditorMode.vem_VideoColor)
                    return new VideoColorCorrectionControl(item,  listener, MainWindow.Instance.GetEffectsProvider());
                else if (utils.IsVideoSharpenEffect((Controls.FilterEffects)effectItem.FilterEffectType) && Mode == VideoPreviewEx.VideoEditorMode.vem_VideoSharpen)
                    return new VideoSharpenControl(item, listener, MainWindow.Instance.GetEffectsProvider());
            }

          return null;
        }   

    }


}
