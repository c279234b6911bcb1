/*
 * An icon button whose look is set by an icon name and whose action is a MainCommands value; XAML
 * can set both through dependency properties. Changing IconName loads a normal image and a hover
 * image from the application resources, and changing IconActionCommand copies the command into a
 * plain field. DataContext is the control itself, so its own markup can bind to these properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MovieStudio.Classes;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaktionslogik für actionbutton.xaml
    /// </summary>
    public partial class ActionButton : NotifyPropertyChangedUserControl
    {
        private ImageSource m_iconNormal;
        private ImageSource m_iconHover;

        

        public ActionButton()
        {
            m_iconNormal = null;
            m_iconHover = null;
            InitializeComponent();
            this.DataContext = this;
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
            typeof(string), typeof(ActionButton), new PropertyMetadata(null, new PropertyChangedCallback(OnIconNameChanged)));
        
        public static readonly DependencyProperty IconActionCommandProperty = DependencyProperty.Register("IconActionCommand",
            typeof(MainCommands), typeof(ActionButton), new PropertyMetadata(MainCommands.none, new PropertyChangedCallback(OnIconActionCommandChanged)));
        

        /// <summary>
        /// Skips empty names and the name already loaded, so images are read once per real change;
        /// "play", for example, loads /Resources/play.png and /Resources/play_hover.png.
        /// </summary>
        public static void OnIconNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ActionButton item = (ActionButton)d;

            string val = (string)e.NewValue;

            if (val == null || val.Length == 0) return;

            if(item.IconName.CompareTo(val)==0) return;

            item.IconName = val;

            item.IconSourceNormal = utils.getImageSourceFromResourceFile("/Resources/" + val + ".png", true);
            item.IconSourceHover = utils.getImageSourceFromResourceFile("/Resources/" + val + "_hover.png", true);
        }

        private string m_IconName = "";

        /// <summary>
        /// A plain property over m_IconName and not the wrapper of IconNameProperty; the change
        /// callback keeps the two in step.
        /// </summary>
        public string IconName
        {
            set { m_IconName = value; }
            get { return m_IconName; }
        }

        /// <summary>
        /// Always returns true; nothing in this class disables the button.
        /// </summary>
        public bool Enabled { get { return true; } }
        
        private MainCommands m_ActionCommand;

       
        public static void OnIconActionCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ActionButton item = (ActionButton)d;

            item.IconActionCommand = (MainCommands) (e.NewValue);
            
        }

        public MainCommands IconActionCommand
        {
            set { m_ActionCommand = value; }
            get { return m_ActionCommand; }
        }

       
    }


}
