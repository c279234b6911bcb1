/*
 * Numeric identifiers for menu, item and timeline commands, consumed for example by
 * HandleMainCommand and returned by ITimelineItem.GetDoubleclickCommand.
 */
namespace MovieStudio.Classes
{
   using MovieStudio.Interop.ItemData;
   using MovieStudio.TimelinePanel;
   using Peru;

   /// <summary>
   /// The enum is not marked [Flags], and some values are sums of others, so combining them with OR
   /// yields a different command: language (16) | undo (1) gives 17, which is helpcontents.
   /// </summary>
   public enum MainCommands
   {
      /// <summary>
      /// none is 0, the value an unset MainCommands field holds by default.
      /// </summary>
      none = 0,
      undo = 1,
      redo = 2,
      settings = 4,
      exitprogram = 8,
      language = 16,
      helpcontents = 17,
      helpabout = 18,
      itemsplitting = 20,
      itemstartend = 24,
      itemaddeffect = 32,
      itemdelete = 33,
      itemnormalize = 34,
      itemedittext = 36,
      newproject = 40,
      loadproject = 64,
      saveproject = 65,
      saveprojectas = 66,
      panelzoomplus = 68,
      panelzoomminus = 72,
      panelzoomfit = 128,
      WindowStateChanged = 129,
      itemSplitAtCurrentPosition = 130,
      itemKenBurns = 132,
      itemDurationDlg = 136,
      itemrename = 137,
      itemcutcommercials = 138,
      itemeditvideoeffects = 139,
      itemchangetransitiondlg = 140,
      itemchangepicturedlg = 141,
      itemeditcoloreffect = 142,
      itemeditsharpeneffect = 143,
      itemeditaudioeffect = 144,
      itemeditsubtitle = 145,
      itemmultiplecuttingtool = 146,
      itemNormalizeAudio = 147,
      itemchangeVideoClipImportDurationDlg = 148,
      itemDuplicate = 149,

      /// <summary>
      /// Debug commands start at 1073741824, which is 2 to the 30th power, far above the regular
      /// commands that end at 149, so the two groups never share a value.
      /// </summary>
      Debug_CreateThemeThumbnails = 1073741824,
      Debug_CreateTextThumbnails = 1073741825,
      Debug_TestMassiveClicksToPreview = 1073741826,
      Debug_TestKenBurnsDialog = 1073741827,
      Debug_TestMultipleCuttingDialog = 1073741828,
   }
}
