using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for CuttingOverlayMid.xaml
    /// 
    /// This (User-)Control will be used as the inner Center part of the cutting overlay.
    /// It will have a gradient black looking how for some alpha transparency.
    /// </summary>
    public partial class CuttingOverlayMid : UserControl
    {
        /// <summary>
        /// Basic Constructor of CuttingOverlayMid.
        /// </summary>
        public CuttingOverlayMid()
            : base()
        {
            // The control has no logic beyond its XAML; it only fills its area with
            // half-transparent black.
            InitializeComponent();
        }


    }
    
}
