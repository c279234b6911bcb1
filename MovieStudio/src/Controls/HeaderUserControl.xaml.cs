/*
 * Code-behind for a header user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using Peru;
using MovieStudio;

namespace MovieStudio.Controls
{
    public partial class HeaderUserControl : UserControl
    {
        public HeaderUserControl()
        {
            this.InitializeComponent();
        }
    }
}
