/*
 * Menu item for transition timeline items; it adds no behaviour of its own and passes the command
 * and parent item straight to ItemActionMenuItem.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;

using Xceed.Wpf.Toolkit;



using MovieStudio.Classes;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.InnerItems;


namespace MovieStudio.TimelinePanel
{
    public class TransitionItemActionMenuItem : ItemActionMenuItem
    {
        public TransitionItemActionMenuItem(MainCommands mainCommand, TimelineBaseItem parentItem) : base(mainCommand, parentItem) {}
    }


}
