/*
 * A logo control that shows in the designer only: at run time the constructor collapses it right
 * after loading the XAML, so it takes no layout space.
 */
using System.Windows.Controls;
using System.ComponentModel;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for BetaLogo.xaml
    /// </summary>
    public partial class BetaLogo : UserControl
    {
        public BetaLogo()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
