/*
 * Builds the main window's top-level WPF menu bar and answers licence questions through the native
 * ainet functions. Init clears the given Menu and refills it in a fixed order: project menu, blank
 * spacer, undo and redo buttons with their spacer, settings, an optional menu listed entirely by
 * the native library, and help. Native-listed entries are also spliced into the settings and help
 * menus. Each item wired to the shared static click handler carries its MainCommands value in Tag,
 * and the handler passes that value on to MainWindow.Instance. Enabled and visibility state comes
 * from bindings against the MenuItemData given to the constructor, so that object's properties
 * keep driving the menu after Init returns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Common.Logging.Classes;
using static Ash_Inet.Ash_Inet2;
using Peru;
using Common.Logging.Interfaces;


namespace MovieStudio.Classes
{
   
    /// <summary>
    /// Construct with the binding source first, then call Init once the Menu control exists; the
    /// private helpers all write into the menu that Init stored.
    /// </summary>
    public class CMainMenuFactory
    {
        /// <summary>
        /// Result type of GetVersionFeatures; Unknown is returned only when the native registration
        /// query throws.
        /// </summary>
        public enum VersionFeatures
        {
            Unknown = 0,
            TRIAL = 1,
            FULL = 2,
        }

        /// <summary>
        /// Set by Init and used by addVerticalMainSeperator and addDebugMenu, so those helpers need
        /// Init to have run first.
        /// </summary>
        private System.Windows.Controls.Menu m_Menu;
        /// <summary>
        /// Binding source for menu state: paths such as "EnableSaveProject" or "EnableUndo" resolve
        /// against this object because every bound item gets it as DataContext.
        /// </summary>
        private MenuItemData m_MenuItemData;

        public CMainMenuFactory(MenuItemData menuItemData)
        {
            m_MenuItemData = menuItemData;
        }

        public void Init(Menu mainMenu)
        {
            m_Menu = mainMenu;
            // Paired with EndInit at the end of Init so the control treats the whole rebuild as
            // one batch of changes.
            m_Menu.BeginInit();

            // Clearing first makes Init repeatable: a second call replaces the menu instead of
            // appending a duplicate set of items.
            m_Menu.Items.Clear();

            //****************************************************
            // PROJECTS
            //****************************************************
            MenuItem itemProject = new System.Windows.Controls.MenuItem();
            // The item and HeaderProperty are handed to the translator together with the key and
            // the fallback text "PROJECT", so the header comes from a translation object tied to
            // this item.
            itemProject.Header = Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindow.MenuProject", "PROJECT", itemProject, MenuItem.HeaderProperty);

            m_Menu.Items.Add(itemProject);

            // A disabled item with a single space as header, used only as a visual gap between the
            // project menu and the undo and redo buttons.
            addVerticalMainSeperator(true);

            Binding bindingProjectNew;
            
            // new project
            bindingProjectNew = new Binding("EnableNewProject");
            // The enabled state of New project follows EnableNewProject on m_MenuItemData.
            addSubItem(itemProject, MainCommands.newproject, MenuItem.IsEnabledProperty, bindingProjectNew);
            
            // seperator
            addSeparator(itemProject);

            // load project
            addSubItem(itemProject, MainCommands.loadproject);

            Binding bindingProject;

            // save project
            bindingProject = new Binding("EnableSaveProject");
            // The same Binding path serves Save and Save as, so both entries are enabled or
            // disabled together by EnableSaveProject.
            addSubItem(itemProject, MainCommands.saveproject, MenuItem.IsEnabledProperty, bindingProject);
            // save project as ...
            addSubItem(itemProject, MainCommands.saveprojectas, MenuItem.IsEnabledProperty, bindingProject);


            // seperator
            addSeparator(itemProject);

            // exit program
            addSubItem(itemProject, MainCommands.exitprogram);


            // One converter serves the three visibility bindings below: true gives Visible and
            // false gives Collapsed, so hidden buttons take up no space in the bar.
            var bc = new BooleanToVisibilityConverter();

            //****************************************************
            // UNDO AND REDO BTN
            //****************************************************
            Binding bindingUndo;

            // UNDO
            bindingUndo = new Binding("EnableUndo");
            bindingUndo.Converter = bc;

            // Undo is a top-level, icon-only button: it has a translated tooltip but no header,
            // and it has no sub-items.
            MenuItem undo = new MenuItem();

            undo.ToolTip = GlobalDefines.GetMenuTranslationObject(MainCommands.undo, undo, MenuItem.ToolTipProperty);
            undo.Icon = new System.Windows.Controls.Image
            {
                Source = (ImageSource)utils.getImageSourceFromResourceFile(@"/Resources/menu_undo.png")
            };

            // MenuControl_Click casts Tag back to MainCommands, so every item hooked to that
            // handler needs a MainCommands value here.
            undo.Tag = MainCommands.undo;
            undo.Click += MenuControl_Click;

            // This item is not created by addSubItem, so addBindingToMenu is what gives it the
            // DataContext the EnableUndo path needs.
            addBindingToMenu(undo, MenuItem.VisibilityProperty, bindingUndo);

            m_Menu.Items.Add(undo);


            // REDO
            Binding bindingRedo;
            bindingRedo = new Binding("EnableRedo");
            bindingRedo.Converter = bc;

            MenuItem redo = new MenuItem();

            // Built the same way as undo; the only differences are the command, the icon resource
            // and the EnableRedo binding path.
            redo.ToolTip = GlobalDefines.GetMenuTranslationObject(MainCommands.redo, redo, MenuItem.ToolTipProperty);
            redo.Icon = new System.Windows.Controls.Image
            {
                Source = (ImageSource)utils.getImageSourceFromResourceFile(@"/Resources/menu_redo.png")
            };

            redo.Tag = MainCommands.redo;
            redo.Click += MenuControl_Click;

            addBindingToMenu(redo, MenuItem.VisibilityProperty, bindingRedo);

            m_Menu.Items.Add(redo);


            //
            // seperator
            //
            Binding bindingUndoRedoSeparator;

            bindingUndoRedoSeparator = new Binding("EnableUndoRedoSeparator");
            bindingUndoRedoSeparator.Converter = bc;

            // This spacer is a MenuItem with a blank header rather than a Separator, so its
            // visibility can be bound and it collapses together with the undo and redo buttons; it
            // has no Tag and no click handler.
            MenuItem undoSeparator = new MenuItem();
            undoSeparator.Header = " ";


            addBindingToMenu(undoSeparator, MenuItem.VisibilityProperty, bindingUndoRedoSeparator);


            m_Menu.Items.Add(undoSeparator);

            //****************************************************
            // SETTINGS
            //****************************************************
            MenuItem itemSettings = new MenuItem();
            // Like undo and redo, the top-level settings and help entries show only an icon and a
            // tooltip, no header text.
            itemSettings.ToolTip = Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindow.MenuSettings", "Settings", itemSettings, MenuItem.ToolTipProperty);
            itemSettings.Icon = new System.Windows.Controls.Image
                                {
                                    Source = (ImageSource) utils.getImageSourceFromResourceFile(@"/Resources/menu_top_settings.png")
                                };

            m_Menu.Items.Add(itemSettings);

            // general settings
            addSubItem(itemSettings, MainCommands.settings);

            // language settings
            addSubItem(itemSettings, MainCommands.language);

            // other pelmerel settings
            if (ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_Settings) > 0)
            {
                // The separator is added only when the native library reports settings entries, so
                // an empty list leaves no trailing separator under Language.
                addSeparator(itemSettings);
                // Entries are fetched by index from 0 to count minus one; each gives an ID, a
                // caption pointer and an icon-path pointer, and addAshInetMenuItem takes over
                // freeing both pointers.
                for (int i = 0; i < ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_Settings); i++)
                {
                    addAshInetMenuItem(itemSettings,
                                        ainet_GetMenuItemsID(AinetMenuType.AinetMenuType_Settings, i),
                                        ainet_GetMenuItemsText(AinetMenuType.AinetMenuType_Settings, i),
                                        ainet_GetMenuItemsImagePNG(AinetMenuType.AinetMenuType_Settings, i));
                }
            }

            //****************************************************
            // MY PELMEREL
            //****************************************************
            if (ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_MyPelmerel) > 0)
            {
                // item
                MenuItem itemMyPelmerel = new MenuItem();
                // This whole top-level menu exists only when the native count is above zero; with
                // zero entries nothing is added to the bar.
                itemMyPelmerel.ToolTip = Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindow.MenuMyPelmerel", "My Pelmerel", itemMyPelmerel, MenuItem.ToolTipProperty);
                itemMyPelmerel.Icon = new System.Windows.Controls.Image
                {
                    Source = (ImageSource)utils.getImageSourceFromResourceFile(@"/Resources/menu_top_mypelmerel.png")
                };

                m_Menu.Items.Add(itemMyPelmerel);

                for (int i = 0; i < ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_MyPelmerel); i++)
                {
                    addAshInetMenuItem(itemMyPelmerel,
                                        ainet_GetMenuItemsID(AinetMenuType.AinetMenuType_MyPelmerel, i),
                                        ainet_GetMenuItemsText(AinetMenuType.AinetMenuType_MyPelmerel, i),
                                        ainet_GetMenuItemsImagePNG(AinetMenuType.AinetMenuType_MyPelmerel, i));
                }
            }

            // HELP
            //****************************************************
            MenuItem itemHelp = new MenuItem();
            // Help contents and About are always present; any native help entries are placed
            // between the separator that follows Help contents and the About entry.
            itemHelp.ToolTip = Ash_Lang2.Interop.Lang._to("MovieStudio.MainWindow.MenuHelp", "Help", itemHelp, MenuItem.ToolTipProperty);
            itemHelp.Icon = new System.Windows.Controls.Image
            {
                Source = (ImageSource)utils.getImageSourceFromResourceFile(@"/Resources/menu_top_help.png")
            };

            m_Menu.Items.Add(itemHelp);

            // help contents
            addSubItem(itemHelp, MainCommands.helpcontents);

            // pelmerel submenu
            addSeparator(itemHelp);

            // other pelmerel item
            if (ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_Help) > 0)
            {
                // Unlike the settings menu, the separator before these entries is added regardless
                // of the count, so with no native entries it sits directly above About.
                for (int i = 0; i < ainet_GetMenuItemsCount(AinetMenuType.AinetMenuType_Help); i++)
                {
                    addAshInetMenuItem(itemHelp,
                                        ainet_GetMenuItemsID(AinetMenuType.AinetMenuType_Help, i),
                                        ainet_GetMenuItemsText(AinetMenuType.AinetMenuType_Help, i),
                                        ainet_GetMenuItemsImagePNG(AinetMenuType.AinetMenuType_Help, i));
                }
            }

            // about
            addSubItem(itemHelp, MainCommands.helpabout);

            // Closes the batch opened by BeginInit after every top-level entry has been added.
            m_Menu.EndInit();
        }

        /// <summary>
        /// Adds a header-only top-level entry, two blank spacers and four commands; passing false
        /// skips the resource icon that addSubItem would otherwise derive from each command name.
        /// </summary>
        private void addDebugMenu()
        {
            MenuItem itemDebugMenu = new MenuItem();
            itemDebugMenu.Header = "*** DEBUG ***";
            m_Menu.Items.Add(itemDebugMenu);

            addVerticalMainSeperator(true);
            addVerticalMainSeperator(true);

            // Create Thumbnails
            addSubItem(itemDebugMenu, MainCommands.Debug_CreateThemeThumbnails,false);

            // Create Thumbnails
            addSubItem(itemDebugMenu, MainCommands.Debug_CreateTextThumbnails,false);

            // Test Massive clicks to preview!
            addSubItem(itemDebugMenu, MainCommands.Debug_TestMassiveClicksToPreview,false);

            // Test dialog for KenBurns
            addSubItem(itemDebugMenu, MainCommands.Debug_TestKenBurnsDialog, false);
        }


        /// <summary>
        /// Adds a disabled top-level entry whose header is a space, or "|" when bIsBlank is false;
        /// being disabled it cannot be clicked, and it has no Tag.
        /// </summary>
        private void addVerticalMainSeperator(bool bIsBlank = false)
        {
            MenuItem item = new MenuItem();
            item.Header = bIsBlank ? " " : @"|";
            item.IsEnabled = false;
            m_Menu.Items.Add(item);
        }

        /// <summary>
        /// An ID of AinetMenuID_Nothing stands for a separator and returns before any caption or
        /// icon is read.
        /// </summary>
        private void addAshInetMenuItem(MenuItem parent, AinetMenuID nId, IntPtr pCaption, IntPtr IconPath)
        {
            if (nId == AinetMenuID.AinetMenuID_Nothing)
            {
                addSeparator(parent);
                return;
            }

            // The UTF-16 text is copied into a managed string before the native buffer is freed;
            // reversing the two steps would read memory that has already been released.
            string szCaption = Marshal.PtrToStringUni(pCaption);
            ainet_FreeWideString(pCaption);

            // Native IDs are moved into the MainCommands range by adding ainetprefix, which is
            // 0x10000: for example native ID 5 becomes command value 65541, and that value reaches
            // HandleMainCommand through Tag.
            MainCommands myId = (MainCommands)(GlobalDefines.ainetprefix + (uint)nId);

            MenuItem item = new System.Windows.Controls.MenuItem();
            item.Header = szCaption;
            item.Tag = myId;
            item.Click += MenuControl_Click;

             // Create Icon
            string szIconPath = Marshal.PtrToStringUni(IconPath);
            // Freed right after the copy, just like the caption, so both native strings are
            // released before the item is built.
            ainet_FreeWideString(IconPath);  

            // Marshal.PtrToStringUni returns null for a zero pointer, so in that case the item is
            // added without an icon.
            if (szIconPath != null)
            {
                try
                {
                    // The native path is turned into a URI by Pathes.NativePathToUri, then rebuilt
                    // from its string form before BitmapImage loads it.
                    var iconUri = new Uri(Pathes.NativePathToUri(szIconPath).ToString());
                    var iconImage = new BitmapImage();
                    iconImage.BeginInit();
                    iconImage.UriSource = iconUri;
                    iconImage.EndInit();
                    // A frozen bitmap can no longer be changed and can be shared across threads;
                    // CanFreeze is checked because Freeze throws on objects that cannot be frozen.
                    if (iconImage.CanFreeze)
                    {
                        iconImage.Freeze();
                    }

                    item.Icon = new System.Windows.Controls.Image
                                    {
                                        Source = iconImage
                                    };
                    ((System.Windows.Controls.Image)item.Icon).SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);

                }
                catch (UriFormatException e)
                {
                    log.Exception(e);
                }
            }

            parent.Items.Add(item);
        }

        /// <summary>
        /// Takes ItemsControl rather than MenuItem, so a separator can be added to any menu level.
        /// </summary>
        private void addSeparator(ItemsControl parent)
        {
            parent.Items.Add(new System.Windows.Controls.Separator());
        }

        /// <summary>
        /// The icon path comes from the command name: MainCommands.loadproject gives
        /// "/Resources/menu_loadproject.png", so a new command with bHasIcon true needs a matching
        /// resource. The item is returned so the caller can add bindings.
        /// </summary>
        private MenuItem addSubItem(ItemsControl parent, MainCommands command, bool bHasIcon = true)
        {
            MenuItem item = new MenuItem();
            item.Header = GlobalDefines.GetMenuTranslationObject(command, item, MenuItem.HeaderProperty);
            item.Tag = command;
            item.Click += MenuControl_Click;
            // Set here so that any binding attached later by the overload below resolves against
            // m_MenuItemData.
            item.DataContext = m_MenuItemData;

            if( bHasIcon )
            {
                string path = @"/Resources/menu_" + command.ToString() + ".png";
                item.Icon = new System.Windows.Controls.Image
                            {
                                Source = (ImageSource) utils.getImageSourceFromResourceFile(path)
                            };
                ((System.Windows.Controls.Image)item.Icon).SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            }

            parent.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Builds the item through the basic overload first, then attaches the binding to the given
        /// property, usually IsEnabled.
        /// </summary>
        private MenuItem addSubItem(ItemsControl parent, MainCommands command,
                                          DependencyProperty bindingProp,
                                          Binding b,
                                          bool bHasIcon = true)
        {
            MenuItem item = addSubItem(parent, command, bHasIcon);
            // data binding
            addBindingToMenu(item, bindingProp, b);

            return item;
        }

        /// <summary>
        /// Does nothing when the item or the binding is null. It sets DataContext itself so the
        /// binding also works for items made outside addSubItem, such as undo and redo.
        /// </summary>
        private void addBindingToMenu(MenuItem item, DependencyProperty bindingProp, Binding b)
        {
            if (item == null || b == null)
            {
                return;
            }

            item.DataContext = m_MenuItemData;
            item.SetBinding(bindingProp, b);
        }

        /// <summary>
        /// Static, because every item shares this one handler and the command travels in Tag; a
        /// sender that is not a MenuItem is ignored.
        /// </summary>
        private static void MenuControl_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            if (item == null)
            {
                return;
            }

            // The unboxing cast needs a MainCommands value in Tag, which is why each item wired to
            // this handler sets one.
            MainCommands command = (MainCommands)item.Tag;
            MainWindow.Instance.HandleMainCommand(command);
        }

        //****************************************************
        // License & Registration infos
        //***************************************************
        public static VersionFeatures GetVersionFeatures()
        {
            // Unknown is the starting value and is also what is returned when the native call
            // throws.
            VersionFeatures features = VersionFeatures.Unknown;
            try
            {
                int nFlags = ainet_RegistrationManagerIsFullVersion();
                // Only an exact return value of 1 means FULL; any other value, for example 0 or 2,
                // is reported as TRIAL.
                if (nFlags == 1)
                {
                    features = VersionFeatures.FULL;
                }
                else
                {
                    features = VersionFeatures.TRIAL;
                }

            }
            catch (Exception e)
            {
                log.Info("WARNING: Can not get Version features\n" + e.Message + "\n" + e.StackTrace);
                features = VersionFeatures.Unknown;
            }

            return features;
        }


        /// <summary>
        /// Returns true for exactly four shareware types (EAV, EAV_c, VNR and Vouchercode) and
        /// false for every other value. Unlike GetVersionFeatures, the native call here is not
        /// wrapped in a try block.
        /// </summary>
        public static bool IsVNR()
        {
            AinetSharewarType enSharewareType = ainet_RegistrationManagerGetSharewareType();
            switch (enSharewareType)
            {
                case AinetSharewarType.AinetSharewarType_EAV:
                case AinetSharewarType.AinetSharewarType_EAV_c:
                case AinetSharewarType.AinetSharewarType_VNR:
                case AinetSharewarType.AinetSharewarType_Vouchercode:
                    return true;
                default: return false;
            }
        }

        #region member
        /// <summary>
        /// A single static logger serves both the instance methods and the static methods of this
        /// class.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        #endregion
    }
}
