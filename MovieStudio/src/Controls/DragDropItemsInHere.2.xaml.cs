/*
 * A placeholder control whose description label shows whatever is set through
 * DragAndDropItemsInHereText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for DragDropItemsInHere.xaml
    /// </summary>
    public partial class DragDropItemsInHere : UserControl
    {

        public static readonly DependencyProperty DragAndDropItemsInHereTextProperty =
    DependencyProperty.Register("DragAndDropItemsInHereText", typeof(object), typeof(DragDropItemsInHere),
                                new PropertyMetadata(null, OnDragAndDropItemsInHereText));

        public static void OnDragAndDropItemsInHereText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A direct cast is sound because the callback is registered for this type, so d is
            // always this control or a subclass.
            DragDropItemsInHere control = (DragDropItemsInHere)d;
            // Content takes any object, so text or elements both work. The default null fires no
            // change, so the label keeps its XAML content until the property is first set.
            control.descriptionLabel.Content = e.NewValue;
        }


        public DragDropItemsInHere()
        {
            InitializeComponent();
        }

        public object DragAndDropItemsInHereText
        {
            get { return GetValue(DragAndDropItemsInHereTextProperty); }
            set { SetValue(DragAndDropItemsInHereTextProperty, value); }
        }


    }
}
