/*
 * Holds shared settings for the application: registry value names, file extensions, timeline and
 * storyboard sizes and limits, help IDs and preview item types. It also has two helpers that turn
 * a MainCommands value into localized text through Lang. GetItemActionCommandString returns plain
 * translated strings for item actions and an empty string otherwise. GetMenuTranslationObject
 * returns a TranslationObject bound to a target property, with a visible placeholder for commands
 * it does not know. The values are static readonly rather than const, so callers read them at run
 * time instead of compiling them in.
 */
using System.Windows;
using Ash_Lang2.Interop;


namespace MovieStudio.Classes
{
    internal static class GlobalDefines
    {


        /// <summary>
        /// A full path that includes the HKEY_LOCAL_MACHINE hive, unlike the REG_ names further
        /// down, which are bare value names.
        /// </summary>
        public static readonly string MovieStudioProInstallationRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelmerel\Pelmerel Movie Studio Pro 2";
        public static readonly string MovieStudioProExeName = @"MovieStudioPro.exe";
        /// <summary>
        /// Stored with its leading dash, ready to be passed as a command-line argument as it is.
        /// </summary>
        public static readonly string CheckFullVersionParameterName = @"-checkFullVersion";

        // VIDEO SETTINGS
        public static readonly int VideoItemPreviewTimeDelta = 10; // time delta between thumbnails in seconds
        /// <summary>
        /// With 10 seconds between thumbnails and at most 300 images, thumbnails are evenly spaced
        /// for up to 3000 seconds, or 50 minutes, of video.
        /// </summary>
        public static readonly int VideoItemPreviewImageCount = 300; // max number of preview images

        // TIMELINE SNAPPING
        public static readonly int SNAP_DELTA = 10;
        /// <summary>
        /// Snapping and cut snapping use the same distance of 10.
        /// </summary>
        public static readonly int SNAP_CUT_DELTA = 10;

        // DRAGGING IN TIMELINE 
        public static readonly double DRAG_SCROLL_OFFSET = 25.0;
        /// <summary>
        /// Both limits apply while an item is being dragged near the edge of the timeline.
        /// </summary>
        public static readonly int DRAG_WAIT_COUNTER_LIMIT = 5;

        // SCREEN MIN / MAX WIDTH OF ITEMS IN TIMELINE

        public static readonly double MinItemScreenWidth = 5.0;           // smallest screen width of item

        // MIN / MAX LENGTH OF ITEMS

        public static readonly double MinItemLength = 0.1;                // Minimum item length, after shrink item
        /// <summary>
        /// Together with MinItemLength of 0.1, item lengths range from 0.1 to 240, a factor of
        /// 2400.
        /// </summary>
        public static readonly double MaxItemLength = 240.0;              // Maximum item duration when items are resizable. Since all items are resizeable this value should be same for all item types

        public static readonly double MinPanelScaleValue = 0.1;
        /// <summary>
        /// The panel scale is kept between 0.1 and 60, a span of 600 times.
        /// </summary>
        public static readonly double MaxPanelScaleValue = 60.0;

        /// <summary>
        /// All five file and theme list scale values start at the same value of 100.
        /// </summary>
        public static readonly double VideoFileListScaleValue = 100;
        public static readonly double EffectFileListScaleValue = 100;
        public static readonly double OverlayFileListScaleValue = 100;
        public static readonly double ThemeMainListScaleValue = 100;
        public static readonly double ThemeSubListScaleValue = 100;

        // default length for a recent added text item
        public static readonly double DefaultTextItemLength = 200;
        /// <summary>
        /// Kept in text form with a dot as decimal separator, in the same format as a value read
        /// back from the registry.
        /// </summary>
        public static readonly string DefaultPictureItemLength = "30.0"; // must be a string because we we getRegValue we only have strings (we need a string here)
        /// <summary>
        /// In text form like the picture default, for the same reason.
        /// </summary>
        public static readonly string DefaultTransitionItemLength = "2.0";

        // magic numbers
        public static readonly uint timeline_item_y_offset = 0; // y offset of items
        /// <summary>
        /// The default item height of 95 leaves 5 of the 100 track height free; text, subtitle and
        /// music items use the smaller height of 30.
        /// </summary>
        public static readonly uint timeline_height = 100;
        public static readonly uint timeline_default_item_height = 95;
        /// <summary>
        /// The width of one thumbnail inside a video item.
        /// </summary>
        public static readonly uint timeline_videoitem_imagewidth = 90;
        public static readonly uint timeline_videoitem_height = 95;
        public static readonly uint timeline_textitem_height = 30;
        public static readonly uint timeline_subtitleitem_height = 30;
        public static readonly uint timeline_musicitem_height = 30;
        public static readonly uint timeline_imageitem_height = 95;
        public static readonly uint timeline_backgrounditem_height = 95;
        public static readonly uint timeline_transitionitem_height = 95;

        /// <summary>
        /// Returns the plain translated string for an item action; the first argument of Lang._ is
        /// the translation key and the second is the fallback text.
        /// </summary>
        public static string GetItemActionCommandString(MainCommands command)
        {
            switch (command)
            {
                    /* delete */
                case MainCommands.itemdelete:
                    // Each case passes a translation key and the text shown when no translation
                    // exists.
                    return Lang._("MovieStudio.Command.itemdelete", "Delete item");

                /* splitting */
                case MainCommands.itemsplitting: return Lang._("MovieStudio.Command.itemsplitting", "Split video");

                /* advanced cutting */
                case MainCommands.itemstartend: return Lang._("MovieStudio.Command.itemstartend", "Cut start / end");
                case MainCommands.itemSplitAtCurrentPosition: return Lang._("MovieStudio.Command.itemSplitAtCurrentPosition", "Split at current position");
                /* fx */
                case MainCommands.itemaddeffect: return Lang._("MovieStudio.Command.itemeffects", "Effects");
                // This duration entry and the one below use their own keys, separate from the
                // cutting commands above.
                case MainCommands.itemKenBurns: return Lang._("MovieStudio.Command.itemKenBurns", "Duration and Ken Burns effect");
                case MainCommands.itemDurationDlg: return Lang._("MovieStudio.Command.itemDurationDlg", "Set Duration");

                default:
                    break;
            }
            // Any command not listed gets an empty string, not null, so callers can display the
            // result without a null check.
            return "";
        }

        /// <summary>
        /// Overlay items share the height of 95 with video, image, background and transition items.
        /// </summary>
        public static readonly uint timeline_overlayitem_height = 95;
        public static readonly uint storyboard_height = 125;
        public static readonly uint storyboard_item_width = 150;
        public static readonly uint storyboard_item_min_width = 25;
        /// <summary>
        /// At 10 pixels per second, an item of 15 seconds spans exactly the item width of 150, and
        /// a 2-second transition spans 20 pixels.
        /// </summary>
        public static readonly uint storyboard_default_pixel_per_seconds = 10;

        public static readonly double NormalizeTargetDBValue = 89.0;

        // AshInetMenu prefix IDs
        // 2^16 - keeps the menu IDs of the ainet library apart from the MainCommands
        public static readonly uint ainetprefix = 0x1 << 16;

        #region REGISTRY
        /// <summary>
        /// A bare registry value name; the key it lives under is chosen by the code that reads and
        /// writes it.
        /// </summary>
        public static readonly string REG_CURRENT_LANGUAGE = "langID";

        /// <summary>
        /// The value stored under "type" is one of the six strings below; the Ex variants are
        /// separate values, so a comparison must match the whole string.
        /// </summary>
        public static readonly string ProjectTypeKey = "type";
        public static readonly string ProjectType_CreateMovie = "CreateMovie";
        public static readonly string ProjectType_CutCommercials = "CutCommercials";
        public static readonly string ProjectType_Convert = "Convert";
        public static readonly string ProjectType_CreateMovieEx = "CreateMovieEx";
        public static readonly string ProjectType_CreateStoryboardMovie = "CreateStoryboardMovie";
        public static readonly string ProjectType_CreateStoryboardMovieEx = "CreateStoryboardMovieEx";

        /// <summary>
        /// All extensions include the leading dot, so they can be appended to a file name as they
        /// are.
        /// </summary>
        public static readonly string MovieEditorProjectExtension = ".msproj";
        public static readonly string VideoCacheFileExtension = ".vcache";
        /// <summary>
        /// The error variant of the video cache file, a separate extension from the normal cache
        /// file.
        /// </summary>
        public static readonly string VideoCacheFileExtensionErr = ".vcacheerr";
        public static readonly string AudioCacheFileExtension = ".acache";
        /// <summary>
        /// The short video cache is a third variant, separate from the normal and error cache
        /// files.
        /// </summary>
        public static readonly string VideoShortCacheFileExtension = ".vscache";

        /// <summary>
        /// Measured in days, so a cache file becomes too old 14 times 24 hours, that is 336 hours,
        /// after its age is counted from.
        /// </summary>
        public static readonly double MaxVideoFileCacheAgeDays = 14; // max Age of cache files in days
        /// <summary>
        /// In seconds: half a second of audio fade at each cut.
        /// </summary>
        public static readonly double CutCommercialsAudioFadeDurationOnCut = 0.5; // seconds

        // windows / items
        public static readonly string REG_STORE_AUTOSAVE = "lastautosaveuri";         // startup variable, file will not become saved (will not change when saved, only when new auto save file is detected)
        /// <summary>
        /// The value name for the URI of the last saved project, stored beside the autosave URI
        /// above.
        /// </summary>
        public static readonly string REG_STORE_LASTSAVE = "lastsaveuri";
        public static readonly string REG_FILELIST_SORTMETHOD = "filelistSortMethod";

        /// <summary>
        /// The value name of the first-start flag.
        /// </summary>
        public static readonly string REG_FIRSTSTART = "firstStart";

        /// <summary>
        /// Each file view or selection page remembers its last folder under its own value name.
        /// </summary>
        public static readonly string REG_LASTFOLDER_AUDIOITEMTREEVIEW = "lastFolderAudioTreeview";
        public static readonly string REG_LASTFOLDER_VIDEOITEMTREEVIEW = "lastFolderVideoTreeview";
        public static readonly string REG_LASTFOLDER_CONVERTSELECTFILES = "lastFolderConvertInput";
        public static readonly string REG_LASTFOLDER_THEMESSELECTFILES = "lastFolderThemeInput";
        public static readonly string REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER = "lastFolderSelectDiscOutputFolder";
        public static readonly string REG_LASTFOLDER_OUTPUTTREEVIEW = "lastFolderOutputTreeview";
        public static readonly string REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS = "lastFolderVideoTreeviewCutCommercials";

        // output wizard settings
        public static readonly string REG_LAST_OUTPUT_MEDIAFORMAT = "lastOutputMediaFormat";
        /// <summary>
        /// The format, its profile and the quality value of the output wizard are each stored under
        /// their own value name.
        /// </summary>
        public static readonly string REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE = "lastOutputMediaFormatProfile";
        public static readonly string REG_LAST_QUALITYVALUE = "lastQualityValue";

        /* statics of main window */
        public static readonly string REG_LAST_WINDOW_POSITION_X = "lastWindowPositionX";
        /// <summary>
        /// The window position, size and maximized state are each stored under a separate value
        /// name.
        /// </summary>
        public static readonly string REG_LAST_WINDOW_POSITION_Y = "lastWindowPositionY";
        public static readonly string REG_LAST_WINDOW_SIZE_W = "lastWindowSizeW";
        public static readonly string REG_LAST_WINDOW_SIZE_H = "lastWindowSizeH";
        public static readonly string REG_LAST_WINDOW_MAXIMIZED = "lastWindowMaximized";

        /* defaults */
        public static readonly string REG_DEFAULT_LENGTH_PICTURE = "defaultPictureItemLength";
        /// <summary>
        /// The value name of the stored default transition length; DefaultTransitionItemLength
        /// holds the same setting in text form.
        /// </summary>
        public static readonly string REG_DEFAULT_LENGTH_TRANSITION = "defaultTransitionItemLength";



        /* file open */
        public static readonly string REG_LAST_FOLDER_OPENVIDEO = "lastFolderLoadVideo";

        /// <summary>
        /// The save-image, save-project and load-project dialogs each remember their own folder.
        /// </summary>
        public static readonly string REG_LAST_FOLDER_SAVEIMAGE = "lastFolderSaveImage";
        public static readonly string REG_LAST_FOLDER_SAVEPROJECT = "lastFolderSaveProject";
        /// <summary>
        /// Separate from the save folder, so loading and saving projects can each start in a
        /// different place.
        /// </summary>
        public static readonly string REG_LAST_FOLDER_LOADPROJECT = "lastFolderLoadProject";

        /* settings */
        public static readonly string REG_AUTOSAVE_ENABLED = "autosaveenabled";
        /// <summary>
        /// The autosave interval is stored in minutes.
        /// </summary>
        public static readonly string REG_AUTOSAVE_EVERY_X_MINUTE = "autosaveminutes";
        /// <summary>
        /// The value name for the extended drive search switch.
        /// </summary>
        public static readonly string REG_EXTENDED_DRIVE_SEARCH = "enableExtendedSearch";

        /* hide dialogs */
        public static readonly string REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED = "dialogs.hide.timelineItemReplaced";

        #endregion

        /// <summary>
        /// Two normal and two priority resolver threads make up to four resolver threads when both
        /// groups are busy.
        /// </summary>
        public static readonly int NUMBER_OF_RESOLVER_THREADS = 2;    // number of concurrent resolver threads
        public static readonly int NUMBER_OF_PRIORITY_RESOLVER_THREADS = 2;    // number of concurrent priority resolver threads

        // settings for main window
        public static readonly int MinimumDisplayWidth = 1280;
        /// <summary>
        /// The main window needs a display of at least 1280 by 768.
        /// </summary>
        public static readonly int MinimumDisplayHeight = 768;

        // Description of preview item
        public static readonly string PREVIEWITEMTYPE_BASE = @"MovieStudio.Classes.AccordionItems.IPreviewItem";
        /// <summary>
        /// These are Type objects checked when the code is compiled, so renaming a preview class
        /// breaks the build, whereas PREVIEWITEMTYPE_BASE is a plain string that must be kept in
        /// step by hand.
        /// </summary>
        public static readonly System.Type PREVIEWITEMTYPE_VIDEO = typeof (AccordionItems.VideoPreviewItem);
        public static readonly System.Type PREVIEWITEMTYPE_AUDIO = typeof (AccordionItems.AudioPreviewItem);
        public static readonly System.Type PREVIEWITEMTYPE_EFFECT = typeof (AccordionItems.EffectPreviewItem);
        public static readonly System.Type PREVIEWITEMTYPE_MAINTHEME = typeof (AccordionItems.ThemeMainPreviewItem);
        public static readonly System.Type PREVIEWITEMTYPE_THEMEITEM = typeof (AccordionItems.ThemeSubPreviewItem);
        public static readonly System.Type PREVIEWITEMTYPE_OVERLAY = typeof (AccordionItems.OverlayPreviewItem);

        #region HELP 

        // OUTPUT WIZARD SETTINGS
        public static readonly string HelpIDSettings = @"ms_help_settings";
        /// <summary>
        /// Help IDs are plain string keys handed to the help system; the names group them by
        /// wizard, page and dialog.
        /// </summary>
        public static readonly string HelpIDContents = @"ms_help_contents";
        public static readonly string HelpIDMainEditorPage = @"ms_help_main_editor_page";
        public static readonly string HelpIDOutputWizardSelectFormatPage = @"ms_help_output_select_format_page";
        public static readonly string HelpIDOutputWizardSelectFormatProfilePage = @"ms_help_output_select_format_profile_page";
        public static readonly string HelpIDOutputWizardSelectQualityPage = @"ms_help_output_select_quality_page";
        public static readonly string HelpIDOutputWizardSelectFilePage = @"ms_help_output_select_file_page";
        public static readonly string HelpIDOutputWizardProgressPage = @"ms_help_output_progress_page";


        public static readonly string HelpIDCuttingStartEndWindow = @"ms_help_cutting_start_end";
        /// <summary>
        /// Help IDs for the cutting window and for the splitting dialog.
        /// </summary>
        public static readonly string HelpIDItemSplittingDialog = @"ms_help_splitting_dialog";

        // CONVERTER WIZARD SETTINGS
        public static readonly string HelpIDConverterSelectFilesPage = @"ms_help_convert_select_files_page";
        public static readonly string HelpIDConverterSelectOutputFolderPage = @"ms_help_convert_select_output_folder_page";
        /// <summary>
        /// Help IDs for the select-files, output-folder and progress pages of the converter wizard.
        /// </summary>
        public static readonly string HelpIDConverterProgressPage = @"ms_help_convert_progress_page";

        /* FINSHED OUTPUT WIZARD PAGE */
        public static readonly string HelpIDFinishedOutputPage = @"ms_help_finished_output_page";

        /* cut commercials  */
        public static readonly string HelpIDCutCommercialsSelectInputfile = @"ms_help_cut_commercials_select_input_file";
        public static readonly string HelpIDCutCommercialsCutCommercialsPage = @"ms_help_cut_commercials_cutting_page";

        /* create movie */
        public static readonly string HelpIDCreateMovieSelectThemePage = @"ms_help_create_movie_selecttheme_page";

        /* Create themed movies */
        public static readonly string HelpIDCreateThemedMoviesSelectInputfiles = @"ms_help_themed_select_input_files";

        /* KenBurns */
        public static readonly string HelpIDKenBurnsDialog = @"ms_help_ken_burns_dialog";

        /* Savepicture dialog */
        public static readonly string HelpIDSavePictureDialog = @"ms_help_save_picture_dialog";

        /* Theme settings */
        public static readonly string HelpIDThemeSettingsDialog = @"ms_help_theme_settings_dialog";

        /* service menu */
        public static readonly string HelpIDServiceMenuDialog = @"ms_help_service_menu_dialog";

        /* select drive page */
        public static readonly string HelpIDSelectDrivePage = @"ms_help_select_drive_page";

        #endregion

        /// <summary>
        /// At 50 frames per second, one frame lasts 0.02 seconds.
        /// </summary>
        public static readonly int TimelineFramerate = 50;
        /// <summary>
        /// The undo stack keeps at most 20 steps.
        /// </summary>
        public static readonly int MaximalUndoStackSize = 20;


        /// <summary>
        /// Covers the eleven commands that Init places in the menu; any other command, such as
        /// Debug_CreateThemeThumbnails, falls through to the placeholder below.
        /// </summary>
        public static TranslationObject GetMenuTranslationObject(MainCommands command, DependencyObject target, DependencyProperty property )
        {
            switch (command)
            {
                case MainCommands.redo: return Lang._to("MovieStudio.MainWindowUserControl.MenuEdit.Redo", "Redo", target, property);
                case MainCommands.undo: return Lang._to("MovieStudio.MainWindowUserControl.MenuEdit.Undo", "Undo", target, property);
                case MainCommands.settings: return Lang._to("MovieStudio.MainWindowUserControl.MenuSettings.Settings", "General options...", target, property);
                case MainCommands.exitprogram: return Lang._to("MovieStudio.MainWindowUserControl.MenuFile.ExitProgram", "Exit", target, property);

                // settings menu
                case MainCommands.language: return Lang._to("MovieStudio.MainWindowUserControl.MenuSettings.Language", "Language...", target, property);

                // help menu
                case MainCommands.helpcontents: return Lang._to("MovieStudio.MainWindowUserControl.MenuHelp.Contents", "Contents", target, property);
                case MainCommands.helpabout: return Lang._to("MovieStudio.MainWindowUserControl.MenuHelp.About", "About...", target, property);

                // project menu
                case MainCommands.newproject: return Lang._to("MovieStudio.MainWindowUserControl.MenuFile.NewProject", "New project", target, property);
                case MainCommands.loadproject: return Lang._to("MovieStudio.MainWindowUserControl.MenuFile.LoadProject", "Load project...", target, property);
                case MainCommands.saveproject: return Lang._to("MovieStudio.MainWindowUserControl.MenuFile.SaveProject", "Save project", target, property);
                case MainCommands.saveprojectas: return Lang._to("MovieStudio.MainWindowUserControl.MenuFile.SaveProjectAs", "Save project as...", target, property);
                default : break;
            }

            // The placeholder uses the key "no key" and the text "**** " plus the command name,
            // for example "**** Debug_TestKenBurnsDialog", so an entry without a translation
            // stands out in the menu.
            return new TranslationObject(@"no key", @"**** "+command.ToString(), target, property);
        }
    }
}
