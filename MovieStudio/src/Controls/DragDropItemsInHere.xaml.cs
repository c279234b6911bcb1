/*
 * Hint control that fades in and out through named storyboards in its resources. Whatever object
 * is assigned to DragAndDropItemsInHereText becomes the description label's content. The property
 * callback pushes each new value straight into the label, so strings and other objects both work.
 */
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for DragDropItemsInHere.xaml
    /// </summary>
    public partial class DragDropItemsInHere : UserControl
    {
        /// <summary>
        /// The text shown in the description label.
        /// </summary>
        public static readonly DependencyProperty DragAndDropItemsInHereTextProperty =
            DependencyProperty.Register("DragAndDropItemsInHereText",
                typeof(object), typeof(DragDropItemsInHere), 
                    new PropertyMetadata(null, new PropertyChangedCallback(OnDragAndDropItemsInHereText)));

        /// <summary>
        /// Because the default is null and the callback runs only on changes, the label keeps its
        /// XAML content until the property is first set to a non-null value.
        /// </summary>
        public static void OnDragAndDropItemsInHereText(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DragDropItemsInHere)d).descriptionLabel.Content = e.NewValue;
        }

        #region Construct/Destruct

        #region Construct

        public DragDropItemsInHere()
        {
            InitializeComponent();
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts the show storyboard from Resources; FadeOut starts the hide one the same way.
        /// </summary>
        public void FadeIn()
        {
            this.BeginStoryboard(this.Resources["ShowDragDropItemsInHere"] as System.Windows.Media.Animation.Storyboard);
        }

        public void FadeOut()
        {
            this.BeginStoryboard(this.Resources["HideDragDropItemsInHere"] as System.Windows.Media.Animation.Storyboard);
        }
        #endregion

        #region Properties

        public object DragAndDropItemsInHereText
        {
            get { return this.GetValue(DragAndDropItemsInHereTextProperty); }
            set { this.SetValue(DragAndDropItemsInHereTextProperty, value); }
        }
        #endregion
    }
}
