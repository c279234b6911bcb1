using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for BetaLogo.xaml
    /// </summary>
    public partial class BetaLogo : UserControl
    {
        /// <summary>
        /// All content comes from the XAML; there is no code-behind logic.
        /// </summary>
        public BetaLogo()
        {
            InitializeComponent();
        }
    }
}
