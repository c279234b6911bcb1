using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for logotest.xaml
    /// </summary>
    public partial class LogoTest : Window
    {
        /// <summary>
        /// No logic here; the content is defined in logotest.xaml.
        /// </summary>
        public LogoTest()
        {
            InitializeComponent();
        }
    }
}
