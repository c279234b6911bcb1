/*
 * Builds the application's top-level WPF menu and sends clicks on it to the main window. Init
 * fills the Menu it is given with fixed commands and with items whose ids, captions and icon paths
 * come from the Ash_Inet2 interop layer. Each item made by addSubItem or addAshInetMenuItem stores
 * its MainCommands value in Tag. The shared click handler casts Tag back and passes it to
 * MainWindow.Instance.HandleMainCommand. The feedback button instead has its own handler. Two
 * static helpers read registration state from the same interop layer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Ash_Inet;
using Ash_Lang2.Interop;
using MovieStudio;
using MovieStudio.Interop;
using Common.Logging.Classes;

using Common;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace MovieStudio.Classes {
    /// <summary>
    /// Builds the top-level menu in a fixed order: feedback button, Settings, My Pelmerel (only
    /// when the online service supplies items for it), then Help. Service items keep the order the
    /// service lists them in.
    /// </summary>
    public class CMainMenuFactory {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Set only by Init. addVerticalMainSeperator and addDebugMenu add to it, so they need Init
        /// to have run first.
        /// </summary>
        private Menu m_Menu;
        /// <summary>
        /// Becomes the DataContext of every item built by addSubItem, so bindings on those items
        /// resolve against it.
        /// </summary>
        private MenuItemData m_MenuItemData;

        public CMainMenuFactory( MenuItemData menuItemData ) {
            m_MenuItemData = menuItemData;
        }

        /// <summary>
        /// Rebuilds the whole menu on each call, because the existing items are cleared first. A
        /// second call replaces the menu rather than appending to it.
        /// </summary>
        public void Init( Menu mainMenu ) {
            m_Menu = mainMenu;
            // BeginInit and EndInit bracket all the additions, so WPF handles the changes as one
            // batch instead of once per item.
            m_Menu.BeginInit();
            m_Menu.Items.Clear();

            {
                // This item has no Tag, so MenuControl_Click would fail on it. It is wired to
                // Mitem_Click instead.
                MenuItem item = new MenuItem();
                item.ToolTip = Lang._to( "MovieStudio.CreateMovie.Feddback.Wizard.Title", "Feedback", item, MenuItem.ToolTipProperty );
                item.Header = "ad";
                item.Icon = new Image() { Source = utils.getImageSourceFromResourceFile( @"/Resources/btn_feedback.png" ) };
                item.Click += Mitem_Click;
                m_Menu.Items.Add( item );
                // A disabled blank item that puts space between the feedback button and Settings.
                addVerticalMainSeperator( true );
            }

            MenuItem settings = new MenuItem();
            settings.ToolTip = Lang._to( "MovieStudio.MainWindow.MenuSettings", "Settings", settings, MenuItem.ToolTipProperty );
            settings.Icon = new Image() { Source = utils.getImageSourceFromResourceFile( @"/Resources/menu_top_settings.png" ) };
            m_Menu.Items.Add( settings );
            addSubItem( settings, MainCommands.settings );
            addSubItem( settings, MainCommands.language );

            // Service items for the whole menu go under Settings, after a separator. The separator
            // is added only when at least one such item exists.
            if ( Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_WHOLE_MENU ) > 0 ) {
                addSeparator( settings );
                // The loop reads the count again on each pass. The index i runs from 0 up to one
                // below that count, for the id, text and image lookups alike.
                for ( int i = 0; i < Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_WHOLE_MENU ); i++ ) {
                    addAshInetMenuItem( settings,
                                        Ash_Inet2.ainet_GetMenuItemsID( Ash_Inet2.AinetMenuType.AINET_WHOLE_MENU, i ),
                                        Ash_Inet2.ainet_GetMenuItemsText( Ash_Inet2.AinetMenuType.AINET_WHOLE_MENU, i ),
                                        Ash_Inet2.ainet_GetMenuItemsImagePNG( Ash_Inet2.AinetMenuType.AINET_WHOLE_MENU, i ) );
                }
            }

            // The My Pelmerel entry is created only when the service reports items for it, so with
            // a count of 0 there is no empty submenu.
            if ( Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_MY_PELMEREL ) > 0 ) {
                MenuItem myPelmerel = new MenuItem();
                myPelmerel.ToolTip = Lang._to( "MovieStudio.MainWindow.MenuMyPelmerel", "My Pelmerel", myPelmerel, MenuItem.ToolTipProperty );
                myPelmerel.Icon = new Image() { Source = utils.getImageSourceFromResourceFile( @"/Resources/menu_top_mypelmerel.png" ) };
                m_Menu.Items.Add( myPelmerel );

                for ( int i = 0; i < Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_MY_PELMEREL ); i++ ) {
                    addAshInetMenuItem( myPelmerel,
                                        Ash_Inet2.ainet_GetMenuItemsID( Ash_Inet2.AinetMenuType.AINET_MY_PELMEREL, i ),
                                        Ash_Inet2.ainet_GetMenuItemsText( Ash_Inet2.AinetMenuType.AINET_MY_PELMEREL, i ),
                                        Ash_Inet2.ainet_GetMenuItemsImagePNG( Ash_Inet2.AinetMenuType.AINET_MY_PELMEREL, i ) );
                }
            }

            MenuItem help = new MenuItem();
            help.ToolTip = Lang._to( "MovieStudio.MainWindow.MenuHelp", "Help", help, MenuItem.ToolTipProperty );
            help.Icon = new Image() { Source = utils.getImageSourceFromResourceFile( @"/Resources/menu_top_help.png" ) };
            m_Menu.Items.Add( help );
            addSubItem( help, MainCommands.helpcontents );
            // This separator is added whether or not the service supplies help items. With none,
            // it sits directly between help contents and about.
            addSeparator( help );

            if ( Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_MENU_HELP ) > 0 ) {
                for ( int i = 0; i < Ash_Inet2.ainet_GetMenuItemsCount( Ash_Inet2.AinetMenuType.AINET_MENU_HELP ); i++ ) {
                    addAshInetMenuItem( help,
                                        Ash_Inet2.ainet_GetMenuItemsID( Ash_Inet2.AinetMenuType.AINET_MENU_HELP, i ),
                                        Ash_Inet2.ainet_GetMenuItemsText( Ash_Inet2.AinetMenuType.AINET_MENU_HELP, i ),
                                        Ash_Inet2.ainet_GetMenuItemsImagePNG( Ash_Inet2.AinetMenuType.AINET_MENU_HELP, i ) );
                }
            }

            // About is added after the service items, so it always stays the last Help entry.
            addSubItem( help, MainCommands.helpabout );

            m_Menu.EndInit();
        }

        /// <summary>
        /// Runs the service's feedback action. No command value is involved.
        /// </summary>
        private void Mitem_Click( object sender, RoutedEventArgs e ) {
            AshInetHelper.ExecuteAshInetFeedbackFunction();
        }

        /// <summary>
        /// Debug commands are added without icons, because bHasIcon is false. Two blank spacers
        /// follow the debug header on the top-level menu.
        /// </summary>
        private void addDebugMenu() {
            MenuItem debug = new MenuItem();
            debug.Header = "*** DEBUG ***";
            m_Menu.Items.Add( debug );
            addVerticalMainSeperator( true );
            addVerticalMainSeperator( true );
            addSubItem( debug, MainCommands.Debug_CreateThemeThumbnails, false );
            addSubItem( debug, MainCommands.Debug_CreateTextThumbnails, false );
            addSubItem( debug, MainCommands.Debug_TestMassiveClicksToPreview, false );
            addSubItem( debug, MainCommands.Debug_TestKenBurnsDialog, false );
            addSubItem( debug, MainCommands.Debug_TestMultipleCuttingDialog, false );
        }
        /// <summary>
        /// A top-level spacer made from a disabled MenuItem. The header is a single space when
        /// bIsBlank is true, and "|" otherwise.
        /// </summary>
        private void addVerticalMainSeperator( bool bIsBlank = false ) {
            MenuItem mainSeparator = new MenuItem();
            mainSeparator.Header = ( bIsBlank ? " " : "|" );
            mainSeparator.IsEnabled = false;
            m_Menu.Items.Add( mainSeparator );
        }

        /// <summary>
        /// A separator id becomes a Separator and needs no caption, icon or command. Any other id
        /// becomes a clickable item.
        /// </summary>
        private void addAshInetMenuItem( MenuItem parent, Ash_Inet2.AinetMenuID nId, IntPtr pCaption, IntPtr IconPath ) {
            if ( nId == Ash_Inet2.AinetMenuID.AINET_MENU_PLACEHOLDER_SEPERATOR ) {
                addSeparator( parent );
                return;
            }
            // The caption is copied into a managed string before the native buffer is released,
            // because reading it after ainet_FreeWideString would use freed memory.
            String caption = Marshal.PtrToStringUni( pCaption );
            Ash_Inet2.ainet_FreeWideString( pCaption );


            // AinetMenuId uses lower numbers, so we add an offset to avoid commands with same id
            MainCommands command = (MainCommands)(GlobalDefines.ainetprefix + (uint)nId);
            // The offset command is stored in Tag, so a click reaches HandleMainCommand as
            // ainetprefix plus the service id. For example, id 3 becomes ainetprefix + 3.
            MenuItem item = new MenuItem();
            item.Header = caption;
            item.Tag = command;
            item.Click += MenuControl_Click;

            // Marshal.PtrToStringUni returns null for a zero pointer. A null icon path skips the
            // image block, and the item is added without an icon.
            String pIconPath = Marshal.PtrToStringUni( IconPath );
            Ash_Inet2.ainet_FreeWideString( IconPath );
            if ( pIconPath != null ) {
                Uri url;
                try {
                    url = new Uri( Peru.Pathes.NativePathToUri( pIconPath ).ToString() );
                    BitmapImage src = new BitmapImage();
                    src.BeginInit();
                    src.UriSource = url;
                    src.EndInit();
                    // A frozen bitmap can no longer be changed and can be used across threads.
                    // Freeze is only called when CanFreeze allows it.
                    if ( src.CanFreeze ) {
                        src.Freeze();
                    }

                    item.Icon = new Image { Source = src };
                    (item.Icon as Image).SetValue( RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality );
                } catch ( Exception e ) {
                    // A malformed icon path or a missing or unreadable image only loses the icon,
                    // and the item is still added below.
                    log.Exception( e );
                }
            }
            parent.Items.Add( item );
        }

        private void addSeparator( ItemsControl parent ) {
            parent.Items.Add( new Separator() );
        }
        /// <summary>
        /// Builds a translated command item. The header comes from
        /// GlobalDefines.GetMenuTranslationObject bound to HeaderProperty, and the icon file name
        /// is derived from the enum name.
        /// </summary>
        private MenuItem addSubItem( ItemsControl parent, MainCommands command, bool bHasIcon = true ) {
            MenuItem item = new MenuItem();
            item.Header = GlobalDefines.GetMenuTranslationObject( command, item, MenuItem.HeaderProperty );
            item.Tag = command;
            item.Click += MenuControl_Click;
            item.DataContext = m_MenuItemData;

            // For example, MainCommands.settings gives "/Resources/menu_settings.png". Renaming an
            // enum member therefore also requires renaming its image resource.
            String sImage = "/Resources/menu_" + command.ToString() + ".png";
            if ( bHasIcon ) {
                item.Icon = new Image() { Source = utils.getImageSourceFromResourceFile( sImage ) };
                (item.Icon as Image).SetValue( RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality );

            }

            parent.Items.Add( item );

            return item;
        }
        /// <summary>
        /// Same as the simpler overload, plus one binding on bindingProp. The binding is skipped
        /// when b is null.
        /// </summary>
        private MenuItem addSubItem( ItemsControl parent, MainCommands command, DependencyProperty bindingProp, System.Windows.Data.Binding b, bool bHasIcon = true ) {
            MenuItem item = addSubItem( parent, command, bHasIcon );
            addBindingToMenu( item, bindingProp, b );
            return item;
        }

        /// <summary>
        /// With a null item or binding nothing is set. Otherwise the DataContext is set before the
        /// binding, so the binding resolves against m_MenuItemData.
        /// </summary>
        private void addBindingToMenu( MenuItem item, DependencyProperty bindingProp, System.Windows.Data.Binding b ) {
            // just in case
            if ( item == null || b == null ) {
                return;
            }

            item.DataContext = m_MenuItemData;
            item.SetBinding( bindingProp, b );
        }

        private static void MenuControl_Click( object sender, RoutedEventArgs e ) {
            MenuItem item = sender as MenuItem;

            if ( item == null ) {
                return;
            }

            // This cast only works for items whose Tag holds a MainCommands. addSubItem and
            // addAshInetMenuItem set that up.
            MainCommands cmd = (MainCommands)item.Tag;
            MainWindow.Instance.HandleMainCommand( cmd );
        }

        /// <summary>
        /// Reads the full-version flag from the registration manager. Any failure of the interop
        /// call is logged and reported as Unknown instead of being thrown.
        /// </summary>
        public static VersionFeatures GetVersionFeatures() {
            VersionFeatures retVal;
            try {
                // Only a return value of exactly 1 means FULL. Any other value, including 0 or 2,
                // counts as TRIAL.
                if ( Ash_Inet2.ainet_RegistrationManagerIsFullVersion() == 1 ) {
                    retVal = VersionFeatures.FULL;
                } else {
                    retVal = VersionFeatures.TRIAL;
                }
            } catch ( Exception exp ) {
                log.Info( "WARNING: Can not get Version features\n" + exp.Message + "\n" + exp.StackTrace );
                retVal = VersionFeatures.Unknown;
            }

            return retVal;
        }


        /// <summary>
        /// Unknown is 0, so TRIAL is 1 and FULL is 2.
        /// </summary>
        public enum VersionFeatures {
            Unknown = 0,
            TRIAL,
            FULL,
        }

        /// <summary>
        /// Returns true for four shareware types, the VDD and VNR kinds, each registered or
        /// unregistered. Every other type returns false.
        /// </summary>
        public static bool IsVNR() {
            Ash_Inet2.AinetSharewarType sharewareType = Ash_Inet2.ainet_RegistrationManagerGetSharewareType();
            switch ( sharewareType ) {
            case Ash_Inet2.AinetSharewarType.AINET_TYPE_VDD:
            case Ash_Inet2.AinetSharewarType.AINET_TYPE_VDD_UNREGISTERED:
            case Ash_Inet2.AinetSharewarType.AINET_TYPE_VNR:
            case Ash_Inet2.AinetSharewarType.AINET_TYPE_VNR_UNREGISTERED:
                return true;
            }

            return false;
        }
    }
}
