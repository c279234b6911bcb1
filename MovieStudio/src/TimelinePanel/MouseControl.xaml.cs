using System.Windows;
using System.Windows.Controls;

using MovieStudio.Classes;
using MovieStudio.TimelinePanel.Events;


namespace MovieStudio.TimelinePanel
{
}
