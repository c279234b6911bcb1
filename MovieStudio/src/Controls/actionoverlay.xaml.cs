/*
 * An icon overlay inside an item of an AccordionListbox; a click on it asks that list box to run
 * the overlay's MainCommands action on the item. On Loaded, it walks up the tree to find the list
 * box and the ListBoxItem, takes the item's content as the IPreviewItem, refreshes the type flags
 * and registers the command as a context menu entry. Icon images load from IconName as in
 * ActionButton, and IsVideoItem and IsAudioItem let the markup react to the item's type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MovieStudio.Classes;
using System.Windows.Input;

using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.AccordionItems;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaktionslogik für actionoverlay.xaml
    /// </summary>
    public partial class ActionOverlay : NotifyPropertyChangedUserControl
    {
        private AccordionListbox m_AccordionListbox;
        private IPreviewItem m_PreviewItem;
        private ListBoxItem m_ListBoxItem;
        private ImageSource m_iconNormal;
        private ImageSource m_iconHover;

        public ActionOverlay()
        {
            m_iconNormal = null;
            m_iconHover = null;
            InitializeComponent();
            this.DataContext = this;

            this.Loaded += new RoutedEventHandler(ActionOverlay_Loaded);
        }

        /// <summary>
        /// Nothing is cached unless an AccordionListbox ancestor exists, so m_PreviewItem is only
        /// ever set together with m_AccordionListbox; the click handler relies on this when it
        /// checks only m_PreviewItem.
        /// </summary>
        private void ActionOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            m_AccordionListbox  = utils.FindParentItem<AccordionListbox>(this, null);
            
            if (m_AccordionListbox != null)
            {
                DependencyObject obj = sender as DependencyObject;
                if (obj != null)
                {                  
                    m_ListBoxItem = utils.FindParentItem<ListBoxItem>(obj, null);

                    if (m_ListBoxItem != null)
                    {
                        m_PreviewItem = m_ListBoxItem.Content as IPreviewItem;
                        // Both flags read m_PreviewItem, which was null until now, so bindings
                        // must be told to read them again.
                        firePropertyChanged("IsVideoItem");
                        firePropertyChanged("IsAudioItem");
                        // A command of none gets no menu entry.
                        if (m_PreviewItem != null && m_ActionCommand != MainCommands.none)
                        {
                            m_PreviewItem.AddContextMenuEntry(m_ActionCommand);
                        }
                    }
                }

               
            }
        }

        /// <summary>
        /// Does nothing outside a list box item whose content is an IPreviewItem.
        /// </summary>
        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_PreviewItem != null)
            {
                m_AccordionListbox.HandleItemActionEvent(m_PreviewItem, m_ActionCommand);
            }            
        }

        new public ImageSource IconSourceNormal
        {
            get { return m_iconNormal; }
            set { m_iconNormal = value; }
        }

        new public ImageSource IconSourceHover
        {
            get { return m_iconHover; }
            set { m_iconHover = value; }
        }


        public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register("IconName",
            typeof(string), typeof(ActionOverlay), new PropertyMetadata(null, new PropertyChangedCallback(OnIconNameChanged)));

        public static readonly DependencyProperty IconActionCommandProperty = DependencyProperty.Register("IconActionCommand",
            typeof(MainCommands), typeof(ActionOverlay), new PropertyMetadata(MainCommands.none, new PropertyChangedCallback(OnIconActionCommandChanged)));


        public static void OnIconNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ActionOverlay item = (ActionOverlay)d;

            string val = (string)e.NewValue;

            if (val == null || val.Length == 0) return;

            // Same early exits as in ActionButton: an empty or unchanged name loads nothing.
            if (item.IconName.CompareTo(val) == 0) return;

            item.IconName = val;

            item.IconSourceNormal = utils.getImageSourceFromResourceFile("/Resources/" + val + ".png", true);
            item.IconSourceHover = utils.getImageSourceFromResourceFile("/Resources/" + val + "_hover.png", true);
        }

        private string m_IconName = "";

        public string IconName
        {
            set { m_IconName = value; }
            get { return m_IconName; }
        }

        private MainCommands m_ActionCommand;


        public static void OnIconActionCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ActionOverlay item = (ActionOverlay)d;

            item.IconActionCommand = (MainCommands)(e.NewValue);

        }

        /// <summary>
        /// When the item is already known, a command set after loading is registered at once;
        /// before loading, the Loaded handler registers it instead. Unlike that handler, this
        /// setter does not skip MainCommands.none.
        /// </summary>
        public MainCommands IconActionCommand
        {
            set { m_ActionCommand = value;
            if (m_PreviewItem != null)
            {
                m_PreviewItem.AddContextMenuEntry(m_ActionCommand);
            }
            }
            
            get { return m_ActionCommand; }
        }

        public bool IsVideoItem
        {
            get
            {
                if (m_PreviewItem == null) return false;
                return m_PreviewItem.getItemType == PreviewItemType.pit_video;
            }
        }

        /// <summary>
        /// Items of unknown type count as audio; with no item, both this flag and IsVideoItem are
        /// false.
        /// </summary>
        public bool IsAudioItem
        {
            get
            {        
                if (m_PreviewItem == null) return false;
                return m_PreviewItem.getItemType == PreviewItemType.pit_unknown || m_PreviewItem.getItemType == PreviewItemType.pit_audio;
                               
            }
        }


    }


}
