/*
 * Holds the values shared across the application: timeline and storyboard sizes, item length
 * limits, stored-setting value names, analytics and help topic IDs, thread counts and preview item
 * types. It also has three lookups that turn a timeline mode into a help-topic postfix and a
 * command into localized text. Every field is static readonly and is set once, in the order
 * written, when the class is first used. A field computed from another must therefore be declared
 * below it.
 */
using System;
using System.Linq;
using System.Windows;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes
{
    /// <summary>
    /// Internal and static, so these values can only be reached from this assembly and never need
    /// an instance.
    /// </summary>
    internal static class GlobalDefines
    {
        /* General defines */
        public static readonly int VideoItemPreviewTimeDelta = 10;                 /* Every second */
        /// <summary>
        /// Upper bound on the number of preview images. The step above and this cap are separate
        /// values, so changing one does not scale the other.
        /// </summary>
        public static readonly int VideoItemPreviewImageCount = 300;               /* Maximum preview images */

        /* Timeline defines  */
        public static readonly int SNAP_DELTA = 10;                                /* Pixel of snap for item-dragging */
        /// <summary>
        /// The f suffix makes 0.0f, 25.0f and 5.0f float literals that are widened to double. These
        /// values convert exactly, so the stored doubles are plain 0, 25 and 5.
        /// </summary>
        public static readonly double DRAG_DROP_MOVETRANSITIONS = 0.0f;             /* Delta for moving transitions after video item resize, currently disabled */
        public static readonly int SNAP_DELTA_TRANSITIONS = 10;                    /* Pixel of snap for item-resizing */
        public static readonly int SNAP_CUT_DELTA = 10;                            /* Snap delta for cutting items (start / end */
        public static readonly double DRAG_SCROLL_OFFSET = 25.0f;                  /* Pixel away from the visible border where scrolling is increased when dragging */
        public static readonly int DRAG_WAIT_COUNTER_LIMIT = 5;
        public static readonly double MinItemScreenWidth = 5.0f;                   /* Minimum width on the screen for item dragging */
        /// <summary>
        /// At the 50 fps TimelineFramerate below, 0.1 s spans 5 frames (0.1 × 50).
        /// </summary>
        public static readonly double MinItemLength = 0.1;                         // the minimum length of a video item (in seconds)
        public static readonly double MaxItemLengthOld = 240.0;                    /* Maximum length of a video in the timeline */
        /// <summary>
        /// Both limits stay defined side by side. 40000 is about 166 times 240, so code that picks
        /// one over the other changes the allowed length by that factor.
        /// </summary>
        public static readonly double MaxItemLengthNew = 40000.0;                  /* Maximum length of a video in the timeline - NEW <- allow much longer video items */
        /// <summary>
        /// The panel zoom range runs from 0.1 to 60, a 600-fold span between the two bounds.
        /// </summary>
        public static readonly double MinPanelScaleValue = 0.1;
        public static readonly double MaxPanelScaleValue = 60.0;
        /// <summary>
        /// The five list zoom defaults (video, effect, overlay, theme main and theme sub) are
        /// separate fields with the same value 100, so each list can be retuned on its own.
        /// </summary>
        public static readonly double VideoFileListScaleValue = 100.0;             /* Default zoom factor for lists */
        public static readonly double EffectFileListScaleValue = 100.0;            /* Default zoom factor for lists */
        public static readonly double OverlayFileListScaleValue = 100.0;           /* Default zoom factor for lists */
        public static readonly double ThemeMainListScaleValue = 100.0;             /* Default zoom factor for lists */
        public static readonly double ThemeSubListScaleValue = 100.0;              /* Default zoom factor for lists */
        /// <summary>
        /// The filter default is a double, while the overlay, picture and transition defaults below
        /// are strings with '.' as the decimal separator. Any code that parses them needs a culture
        /// that reads '.' that way.
        /// </summary>
        public static readonly double DefaultFilterItemLengthAsDouble = 200;       /* Default length for filters */
        public static readonly string DefaultOverlayItemLengthAsString = "200.0";  /* Default length for overlays */
        public static readonly string DefaultPictureItemLengthAsString = "30.0";   /* Default length for pictures */
        public static readonly string DefaultTransitionItemLengthAsString = "2.0"; /* Default length for transitions */

        /// <summary>
        /// Track geometry is given in pixels as unsigned ints. A track is 100 high and the default
        /// item 95, which leaves 5 pixels of a track beside a full-height item.
        /// </summary>
        public static readonly uint timeline_item_y_offset = 0;                    /* Complete offset on the Y-Axis */
        public static readonly uint timeline_height = 100;                         /* Complete height of a track */
        public static readonly uint timeline_spacer_height = 2;                    /* Height of the spacer */
        public static readonly uint timeline_default_item_height = 95;             /* General default value */
        public static readonly uint timeline_videoitem_imagewidth = 90;            /* Width of the images in a video item */
        /// <summary>
        /// Static readonly fields are initialized in declaration order, so this and the other
        /// heights derived from timeline_default_item_height must stay below that field. If moved
        /// above it, they would read 0.
        /// </summary>
        public static readonly uint timeline_videoitem_height = timeline_default_item_height; /* Height of the video timeline */
        /// <summary>
        /// Text, subtitle, minimized music, transition and filter items all use 30, less than a
        /// third of the 100-pixel track.
        /// </summary>
        public static readonly uint timeline_textitem_height = 30;                 /* Height of the text overlay */
        public static readonly uint timeline_subtitleitem_height = 30;             /* Height of the subtitle item */
        public static readonly uint timeline_musicitem_minimized_height = 30;      /* Height of the music items */
        /// <summary>
        /// Maximized music items take the full default height of 95, while minimized ones use 30.
        /// </summary>
        public static readonly uint timeline_musicitem_maximized_height = timeline_default_item_height; /* Mdximum Height of the music items */
        /// <summary>
        /// The same 95 as the default item height, converted implicitly from uint to double.
        /// </summary>
        public static readonly double timeline_imageitem_height_double = timeline_default_item_height;  /* General item height for image items */
        /// <summary>
        /// A double like the image item height, but a fixed 128 that is not tied to the timeline
        /// defaults.
        /// </summary>
        public static readonly double accordion_previewitem_height = 128;          /* Size of the preview items in the accordions maximum height */
        public static readonly uint timeline_backgrounditem_height = timeline_default_item_height;      /* General item height for background items */
        public static readonly uint timeline_transitionitem_height = 30;           /* Height of transition items */
        public static readonly uint timeline_filteritem_height = 30;               /* Height of filter items */

        /* Storyboard defines*/
        public static readonly uint storyboard_height = 125;                       /* Complete height of the storyboard */
        /// <summary>
        /// Storyboard thumbnails are 150 wide inside a storyboard that is 125 high.
        /// </summary>
        public static readonly uint storyboard_item_width = 150;                   /* Complete width of a thumbnail in the storyboard */
        /// <summary>
        /// 25 is one sixth of the full 150 thumbnail width.
        /// </summary>
        public static readonly double splittedstoryboard_item_minwidth = 25.0;       /* Width of a sbovbokitembox for a splitted storyboard item */
        /// <summary>
        /// At 10 pixels per second, a 15-second item spans 150 pixels, the width of one thumbnail.
        /// </summary>
        public static readonly uint storyboard_default_pixel_per_seconds = 10;     /* Default pixels per second in the storyboard */
        /// <summary>
        /// 0.5 is half opacity on the 0 to 1 scale that WPF uses for Opacity.
        /// </summary>
        public static readonly double storyboard_opacity = 0.5;                    /* Opacity of the sbookitems */

        /* Audio defines*/
        public static readonly double NormalizeTargetDBValue = 89.0; // 0dB Db value for audio normalization

        public static readonly uint ainetprefix = 65536;

        /* Registry defines and strings */
        public static readonly string REG_CURRENT_LANGUAGE = "langID";
        /// <summary>
        /// ProjectTypeKey names the setting whose value is one of the six ProjectType_* strings
        /// below. The Ex variants are separate values that only an exact comparison tells apart
        /// from their base names.
        /// </summary>
        public static readonly string ProjectTypeKey = "type";
        public static readonly string ProjectType_CreateMovie = "CreateMovie";
        public static readonly string ProjectType_CutCommercials = "CutCommercials";
        public static readonly string ProjectType_Convert = "Convert";
        public static readonly string ProjectType_CreateMovieEx = "CreateMovieEx";
        public static readonly string ProjectType_CreateStoryboardMovie = "CreateStoryboardMovie";
        public static readonly string ProjectType_CreateStoryboardMovieEx = "CreateStoryboardMovieEx";
        /// <summary>
        /// Extensions include the leading dot, so they compare directly with what Path.GetExtension
        /// returns.
        /// </summary>
        public static readonly string MovieEditorProjectExtension = ".msproj";
        public static readonly string VideoCacheFileExtension = ".vcache";
        /// <summary>
        /// '.vcacheerr' begins with '.vcache', so a StartsWith test for video cache files also
        /// matches error files. Only an exact comparison separates the two.
        /// </summary>
        public static readonly string VideoCacheFileExtensionErr = ".vcacheerr";
        public static readonly string AudioCacheFileExtension = ".acache";
        public static readonly string VideoShortCacheFileExtension = ".vscache";
        /// <summary>
        /// A double, so it can go straight into TimeSpan.FromDays or be compared with
        /// TimeSpan.TotalDays.
        /// </summary>
        public static readonly double MaxVideoFileCacheAgeDays = 14.0;
        /// <summary>
        /// Both operands are double literals, so the division yields 0.5 and is not truncated to 0
        /// by integer division.
        /// </summary>
        public static readonly double CutCommercialsAudioFadeDurationOnCut = 500.0 / 1000.0;
        /// <summary>
        /// The REG_* strings are value names for stored settings; only the names are defined here.
        /// </summary>
        public static readonly string REG_STORE_SWITCHTOEXPERT = "switchtoexperturi";
        public static readonly string REG_STORE_AUTOSAVE = "lastautosaveuri";
        public static readonly string REG_STORE_LASTSAVE = "lastsaveuri";
        public static readonly string REG_FILELIST_SORTMETHOD = "filelistSortMethod";

        public static readonly string REG_FIRSTSTART = "firstStart";
        public static readonly string REG_LASTFOLDER_AUDIOITEMTREEVIEW = "lastFolderAudioTreeview";
        public static readonly string REG_LASTFOLDER_VIDEOITEMTREEVIEW = "lastFolderVideoTreeview";
        public static readonly string REG_LASTFOLDER_CONVERTSELECTFILES = "lastFolderConvertInput";
        public static readonly string REG_LASTFOLDER_THEMESSELECTFILES = "lastFolderThemeInput";
        public static readonly string REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER = "lastFolderSelectDiscOutputFolder";
        public static readonly string REG_LASTFOLDER_OUTPUTTREEVIEW = "lastFolderOutputTreeview";
        public static readonly string REG_LASTFOLDER_VIDEOITEMTREEVIEW_THEMES = "lastFolderVideoTreeviewCutCommercials";
     
        public static readonly string REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS = "lastFolderVideoTreeviewCutCommercials";
        public static readonly string REG_LAST_OUTPUT_MEDIAFORMAT = "lastOutputMediaFormat";
        public static readonly string REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE = "lastOutputMediaFormatProfile";

        /// <summary>
        /// The window position and size are stored as four separate values plus a maximized flag.
        /// </summary>
        public static readonly string REG_LAST_WINDOW_POSITION_X = "lastWindowPositionX";
        public static readonly string REG_LAST_WINDOW_POSITION_Y = "lastWindowPositionY";
        public static readonly string REG_LAST_WINDOW_SIZE_W = "lastWindowSizeW";
        public static readonly string REG_LAST_WINDOW_SIZE_H = "lastWindowSizeH";
        public static readonly string REG_LAST_WINDOW_MAXIMIZED = "lastWindowMaximized";
        public static readonly string REG_LAST_QUALITYVALUE = "lastQualityValue";
        public static readonly string REG_LOAD_INTELMEDIA_NVENC = "loadIntelMediaNvEnc";
        public static readonly string REG_EFFECTLOOPING_ENABLED = "effectloopingenabled";
        public static readonly string REG_AUTOSAVE_ENABLED = "autosaveenabled";
        public static readonly string REG_REVERSE_MOUSEWHEEL = "reversemousewheel";
        public static readonly string REG_AUTOSAVE_EVERY_X_MINUTE = "autosaveminutes";
        public static readonly string REG_DISABLE_THREADS_TREEVIEW = "disablethreadstreeview";
        public static readonly string REG_AUTOSAVE_EFFECTLOOPING_SECONDS = "effectloopingseconds";
        public static readonly string REG_EXTENDED_DRIVE_SEARCH = "enableExtendedSearch";
        /// <summary>
        /// These dotted names differ in style from the camelCase names above. Readers of an
        /// existing setting must use the exact string.
        /// </summary>
        public static readonly string REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED = "dialogs.hide.timelineItem.Replaced";
        public static readonly string REG_HIDE_DIALOG_TIMELINE_ITEM_AUTODELETED = "dialogs.hide.timelineItem.AutoDeleted";
        public static readonly string REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE = "dialogs.hide.timelineItem.Delete";
        
        /// <summary>
        /// By name these pair with the Default*ItemLengthAsString defaults above, which are also
        /// strings.
        /// </summary>
        public static readonly string REG_DEFAULT_LENGTH_PICTURE = "defaultPictureItemLength";
        public static readonly string REG_DEFAULT_LENGTH_OVERLAY = "defaultOverlayItemLength";
        public static readonly string REG_DEFAULT_LENGTH_TRANSITION = "defaultTransitionItemLength";

        public static readonly string REG_LAST_FOLDER_OPENMULTIMEDIA = "lastFolderLoadMultimedia";
        public static readonly string REG_LAST_FOLDER_OPENVIDEO = "lastFolderLoadVideo";
        public static readonly string REG_LAST_FOLDER_OPENSUBTITLES = "lastFolderOpenSubtitles";
        public static readonly string REG_LAST_FOLDER_SAVEIMAGE = "lastFolderSaveImage";
        public static readonly string REG_LAST_FOLDER_SAVEPROJECT = "lastFolderSaveProject";
        public static readonly string REG_LAST_FOLDER_LOADPROJECT = "lastFolderLoadProject";

        public static readonly string REG_LAST_VOlUME_VALUE = "lastVolumeValue";

        /* Analytics defines */
        public static readonly string AnalyticsConvertWizard = "analytics.wizard.convert";
        public static readonly string AnalyticsCutCommercialsWizard = "analytics.wizard.cutcommercials";
        /// <summary>
        /// Keys that end in a period are prefixes: appending text forms a full dotted key. For
        /// example, AnalyticsShowHelp plus "settings" gives "analytics.showhelp.settings". The keys
        /// without a trailing period are complete as written.
        /// </summary>
        public static readonly string AnalyticsWizardNormal = "analytics.wizard.normal.";
        public static readonly string AnalyticsWizardExpert = "analytics.wizard.expert.";
        public static readonly string AnalyticsLoadLastProject = "analytics.wizard.loadlastproject";
        public static readonly string AnalyticsSwitchToExpertMode = "analytics.switchtoexpert";
        public static readonly string AnalyticsLoadProject = "analytics.loadproject";
        public static readonly string AnalyticsNewProject = "analytics.newproject";
        public static readonly string AnalyticsShowHelp = "analytics.showhelp.";
        public static readonly string AnalyticsItemMediaFormat = "analytics.mediaformat.";
        public static readonly string AnalyticsItemMediaProfile = "analytics.mediaprofile.";
        public static readonly string AnalyticsItemCutCommercials = "analytics.item.cutcommercials";
        public static readonly string AnalyticsItemCutStartEnd = "analytics.item.cutstartend";
        public static readonly string AnalyticsItemCutCommercialsMedialListbox = "analytics.medialib.cutcommercials";
        public static readonly string AnalyticsItemMultipleCuttingMediaListbox = "analytics.medialib.multiplecut";
        public static readonly string AnalyticsItemChangeStartEnd = "analytics.item.startend";
        public static readonly string AnalyticsItemSplitAtCurrentPosition = "analytics.item.splitcurrentpos";

        /* Help defines */
        public static readonly string HelpIDSettings = "ms_help_settings";
        /// <summary>
        /// Help topic IDs share the "ms_help_" prefix.
        /// </summary>
        public static readonly string HelpIDContents = "ms_help_contents";

        /// <summary>
        /// Postfixes start with an underscore so they can be appended to a base ID. For example,
        /// HelpIDSelectInputFiles plus this gives "ms_help_select_input_file_moviewizard".
        /// </summary>
        public static readonly string HelpIDPostfixMovieWizard = "_moviewizard";
        public static readonly string HelpIDPostfixThemedMovieWizard = "_thememoviewizard";
        public static readonly string HelpIDPostfixTConvertWizard = "_convertwizard";
        public static readonly string HelpIDPostfixTCutCommercialsWizard = "_cutcommercialswizard";

        public static readonly string HelpIDSelectInputFiles = "ms_help_select_input_file";
        public static readonly string HelpIDSelectThemes = "ms_help_select_theme";
        public static readonly string HelpIDThemeSettings = "ms_help_theme_settings";
        public static readonly string HelpIDMainEditorPage = "ms_help_main_editor_page";
        public static readonly string HelpIDKenBurnsDialog = "ms_help_ken_burns_dialog";
        public static readonly string HelpIDCutCommercialsDialog = "ms_help_cut_commercials_dialog";
        public static readonly string HelpIDCutStartEndDialog = "ms_help_cut_startend_dialog";
        public static readonly string HelpIDCuttingMultipleCuttingDialog = "ms_help_cut_multiple_dialog";

        public static readonly string HelpIDDriveSelectionPage = "ms_help_drive_selection_page";
        public static readonly string HelpIDSelectFormatPage = "ms_help_select_format_page";
        public static readonly string HelpIDSelectQualityPage = "ms_help_select_quality_page";
        public static readonly string HelpIDSelectOutputFilePage = "ms_help_select_output_file_page";
        public static readonly string HelpIDEncoderProgressPage = "ms_help_encoder_progress_page";
        public static readonly string HelpIDConvertProgressPage = "ms_help_convert_progress_page";
        public static readonly string HelpIDFinishedEncoderPage = "ms_help_finished_encoder_page";
        public static readonly string HelpIDFinishedConvertPage = "ms_help_finished_convert_page";
        public static readonly string HelpIDCutCommercialsPage = "ms_help_cut_commercials_page";
        public static readonly string HelpIDSavePictureDialog = "ms_help_save_picture_dialog";
        /// <summary>
        /// The @ verbatim prefix changes nothing here, since these strings contain no backslashes
        /// or quotes.
        /// </summary>
        public static readonly string HelpIDServiceMenuDialog = @"ms_help_service_menu_dialog";
        public static readonly string HelpIDItemSplittingDialog = @"ms_help_splitting_dialog";

        /// <summary>
        /// Any mode other than TimelineMode_Storyboard yields "_expert", including values not named
        /// in the enum. Appended to HelpIDMainEditorPage, the storyboard case gives
        /// "ms_help_main_editor_page_storyboard".
        /// </summary>
        public static string TimelineModeToHelpTopicPostfix(TimelineModes mode)
        {
            if (mode == TimelineModes.TimelineMode_Storyboard)
                return "_storyboard";
            else
                return "_expert";
        }


        /* Threads */
        public static readonly int NUMBER_OF_RESOLVER_THREADS = 8;
        /// <summary>
        /// Three fixed pool sizes of 8, 12 and 30. None is derived from the processor count.
        /// </summary>
        public static readonly int NUMBER_OF_PRIORITY_RESOLVER_THREADS = 12;
        public static readonly int NUMBER_OF_LIBRARY_RESOLVER_THREADS = 30;

        /* window size */
        public static readonly int MinimumDisplayWidth = 1280;
        public static readonly int MinimumDisplayHeight = 768;

        /* Preview item string-to-type translation */
        public static readonly string PREVIEWITEMTYPE_BASE = typeof(MovieStudio.Classes.AccordionItems.IPreviewItem).ToString();
        /// <summary>
        /// Each of these ten fields is a Type object for one preview item class, so it can be
        /// compared with a GetType() result using ==.
        /// </summary>
        public static readonly Type PREVIEWITEMTYPE_VIDEO = typeof(MovieStudio.Classes.AccordionItems.VideoPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_AUDIO = typeof(MovieStudio.Classes.AccordionItems.AudioPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_EFFECT = typeof(MovieStudio.Classes.AccordionItems.EffectPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_MAINTHEME = typeof(MovieStudio.Classes.AccordionItems.ThemeMainPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_THEMESUBITEM = typeof(MovieStudio.Classes.AccordionItems.ThemeSubPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_THEMEAUDIOBACKGROUNDITEM = typeof(MovieStudio.Classes.AccordionItems.ThemeAudioBackgroundPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_THEMEAUDIOEFFECTITEM = typeof(MovieStudio.Classes.AccordionItems.ThemeAudioEffectPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_THEMEANIMATIONOVERLAYITEM = typeof(MovieStudio.Classes.AccordionItems.ThemeAnimationOverlayPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_OVERLAY = typeof(MovieStudio.Classes.AccordionItems.OverlayPreviewItem);
        public static readonly Type PREVIEWITEMTYPE_VIDEOEFFECT = typeof(MovieStudio.Classes.AccordionItems.VideoEffectPreviewItem);

        // resolution in 50fps
        public static readonly int TimelineFramerate = 50;

        // for undo/redos
        public static readonly int MaximalUndoStackSize = 20;

#region MenuItemCommands

        /// <summary>
        /// Returns a plain localized string from Lang._, passing a translation key and English text
        /// for each item command. Commands without a case, such as undo or settings, get an empty
        /// string.
        /// </summary>
        public static string GetItemActionCommandString(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.itemdelete:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemdelete", "Delete item");
                case MainCommands.itemrename:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemrename", "Rename item");
                case MainCommands.itemSplitAtCurrentPosition:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemSplitAtCurrentPosition", "Split at current position");
                case MainCommands.itemstartend:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemstartend", "Cut start / end");
                case MainCommands.itemcutcommercials:
                    // The key reads "itemscutcommercials" while the enum member is
                    // itemcutcommercials. The lookup uses the key string, not the member name.
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemscutcommercials", "Cut commercials");
                case MainCommands.itemeditvideoeffects:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemvideoeffects", "Edit video effects");
                case MainCommands.itemKenBurns:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemKenBurns", "Duration and Ken Burns effect");
                case MainCommands.itemDurationDlg:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemDurationDlg", "Set Duration");
                case MainCommands.itemchangetransitiondlg:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemchangetransitiondlg", "Change transition");
                case MainCommands.itemchangepicturedlg:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemchangepicturedlg", "Change picture");
                case MainCommands.itemedittext:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemEditTextDlg", "Text settings");
                case MainCommands.itemeditcoloreffect:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemeditcoloreffect", "Edit color effect");
                case MainCommands.itemeditsharpeneffect:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.Command.itemeditsharpeneffect", "Edit sharpen effect");
                case MainCommands.itemeditaudioeffect:
                    // Shares its key with the audio track control headline, so both show the same
                    // translated text.
                    return Ash_Lang2.Interop.Lang._("MovieStudio.AudioTrackControl.Headline", "Edit audio track");
                case MainCommands.itemeditsubtitle:
                    return Ash_Lang2.Interop.Lang._("MovieStudio.EditSubtitle.Headline", "Edit subtitles");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unlike GetItemActionCommandString, this returns a TranslationObject bound to the given
        /// dependency object and property. Lang._to receives the key, the English text, the target
        /// and the property.
        /// </summary>
        public static TranslationObject GetMenuTranslationObject(MainCommands command, DependencyObject target, DependencyProperty property)
        {
            switch (command)
            {
                case MainCommands.redo:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuEdit.Redo", "Redo", target, property); // Redo
                case MainCommands.undo:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuEdit.Undo", "Undo", target, property); // Undo
                case MainCommands.settings:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuSettings.Settings", "General options...", target, property); // General options...
                case MainCommands.exitprogram:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuFile.ExitProgram", "Exit", target, property); // Exit
                case MainCommands.language:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuSettings.Language", "Language...", target, property); // Language...
                case MainCommands.helpcontents:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuHelp.Contents", "Contents", target, property); // Contents...
                case MainCommands.helpabout:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuHelp.About", "About...", target, property); // About...
                case MainCommands.newproject:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuFile.NewProject", "New project", target, property); // New project
                case MainCommands.loadproject:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuFile.LoadProject", "Load project...", target, property); // Load project...
                case MainCommands.saveproject:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuFile.SaveProject", "Save project", target, property); // Save project
                case MainCommands.saveprojectas:
                    return Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindowUserControl.MenuFile.SaveProjectAs", "Save project as...", target, property); // Save project as...
                default:
                    // Commands with no case get the key "no key" and the text "**** " plus the
                    // enum member name. For example, MainCommands.itemdelete shows as "****
                    // itemdelete".
                    return new TranslationObject("no key", "**** " + command.ToString(), target, property);
            }
        }
#endregion
    }
}
