/*
 * A button that opens a context menu of project commands when clicked. Init fills the menu with
 * new, load, save and save-as items whose enabled state binds to the given MenuItemData, and
 * attaches the click handler. Choosing an item closes the menu and passes that item's command to
 * MainWindow.Instance.HandleMainCommand.
 */
using MovieStudio.Classes;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    public class ProjectButton : Button
    {
        private MenuItemData m_MenuItemData;
        public ProjectButton()
            : base()
        {
        }

        ~ProjectButton()
        {
            this.Click += ProjectButton_Click;
        }

        public void Init(MenuItemData menuItemData)
        {
            if (this.ContextMenu == null)
                this.ContextMenu = new ContextMenu();

            // Clearing first means calling Init again replaces the items rather than appending
            // duplicates.
            this.ContextMenu.Items.Clear();

            m_MenuItemData = menuItemData;
            Binding b = new Binding("EnableNewProject");
            addSubItem(MainCommands.newproject,IsEnabledProperty, b);
            addSubItem(MainCommands.loadproject,null, null);
            // Save and save-as share this one Binding, so both follow EnableSaveProject; load gets
            // no binding and keeps its default enabled state.
            b = new Binding("EnableSaveProject");
            addSubItem(MainCommands.saveproject, IsEnabledProperty, b);
            addSubItem(MainCommands.saveprojectas,IsEnabledProperty, b);

            //add Event Handlers
            this.Click += ProjectButton_Click;
        }

        private void addSubItem(MainCommands command,DependencyProperty bindingProp, Binding b)
        {
            MenuItem item = new MenuItem();
            item.Header = GlobalDefines.GetMenuTranslationObject(command, item, MenuItem.HeaderProperty);
            item.Tag = command;
            item.Click += MenuControl_Click;
            item.DataContext = m_MenuItemData;
            // The icon path is built from the command name; for example, saveproject gives
            // "/Resources/menu_saveproject.png".
            string resName = "/Resources/menu_" + command.ToString() + ".png";
            item.Icon = new Image() { Source = utils.getImageSourceFromResourceFile(resName, true) };
            ((Image)item.Icon).SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);

            this.ContextMenu.Items.Add(item);           
            addBindingToMenu(item, bindingProp,b);

        }

        private void addBindingToMenu(MenuItem item, DependencyProperty bindingProp,Binding b)
        {
            if (item == null)
                return;
            // A null binding leaves the item's property at its default.
            if (b == null)
                return;
            item.DataContext = m_MenuItemData;
            item.SetBinding(bindingProp, b);
        }

        #region Events (Handler)
        void MenuControl_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menItem = sender as MenuItem;
            if (menItem == null)
                return;

            // Tag holds the command stored in addSubItem; the menu is closed before the command
            // runs.
            MainCommands command = (MainCommands)menItem.Tag;
            this.ContextMenu.IsOpen = false;
            MainWindow.Instance.HandleMainCommand(command);
        }

        void ProjectButton_Click(object sender, System.EventArgs e)
        {
            // The context menu opens on a normal click as well as through its usual right-click
            // route.
            this.ContextMenu.IsOpen = true;
        }
        #endregion
    }
}
