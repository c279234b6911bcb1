/*
 * Provides a marker control whose colors are fixed at construction by its ControlType: a
 * transparent border with light gray or white fill for the mouse and position kinds, and solid
 * cyan or yellow for the left and right cutting kinds. The control is its own data context and
 * exposes the chosen brushes and a constant z-index as properties. A blinking storyboard can be
 * switched on and off, and ChangePosition passes a screen x position to OnPositionChanged
 * subscribers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Events = MovieStudio.TimelinePanel.Events;
using MovieStudio.Controls;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaktionslogik für MouseControl.xaml
    /// </summary>
    public partial class MouseControl : NotifyPropertyChangedUserControl
    {
        /// <summary>
        /// Each value selects one border and background brush pair in the constructor; any value
        /// outside the switch raises an exception there.
        /// </summary>
        public enum ControlType
        { 
            ct_mouse,
            ct_position,
            ct_cuttingleft,
            ct_cuttingright,
        }
        /// <summary>
        /// Created on the first EnableFlash(true) and reused afterwards; stays null until then.
        /// </summary>
        private Storyboard m_StoryBoard = null;

        public event System.EventHandler<Events.PositionChangedEventArgs> OnPositionChanged;

        private Brush m_mouseBorderBrush;
        private Brush m_mouseBorderBackgroundBrush;

        public MouseControl(ControlType type)
        {
            switch(type)
            {
                case ControlType.ct_mouse:
                m_mouseBorderBrush =  Brushes.Transparent;
                m_mouseBorderBackgroundBrush = Brushes.LightGray;
                break;
                case ControlType.ct_position:
                m_mouseBorderBrush = Brushes.Transparent;
                m_mouseBorderBackgroundBrush = Brushes.White;
                break;
                case ControlType.ct_cuttingleft:
                m_mouseBorderBrush = Brushes.Cyan;
                m_mouseBorderBackgroundBrush = Brushes.Cyan;
                break;
                case ControlType.ct_cuttingright:
                m_mouseBorderBrush = Brushes.Yellow;
                m_mouseBorderBackgroundBrush = Brushes.Yellow;
                break;
            
            
            default: throw new System.Exception("unknown mouse control type: "+type);
            }

            // Set before InitializeComponent so data bindings resolve against this control's own
            // properties as soon as the markup is loaded.
            this.DataContext = this;
            this.InitializeComponent();
        }

        public void EnableFlash(bool bEnable)
        {
            if (bEnable)
            {
                if (this.m_StoryBoard == null)
                {
                    this.m_StoryBoard = TimelineUtils.createBlinkingStoryBoard();
                }
                // Begun as controllable so the later Stop(this) call can halt it; enabling again
                // restarts the blink.
                this.m_StoryBoard.Begin(this, true);
            }
            else
            {
                // Disabling before flashing was ever enabled does nothing.
                if (this.m_StoryBoard != null)
                {
                    this.m_StoryBoard.Stop(this);    
                }
            }
        }


        public Brush MouseBorderBrush
        {
            get { return this.m_mouseBorderBrush; }
        }

        public Brush MouseBackgroundBorderBrush
        {
            get { return this.m_mouseBorderBackgroundBrush; }
        }


        public int ZIndex
        {
            get { return 200; }
        }

        public void ChangePosition(double fScreenXPosition)
        {
            // Does nothing when there are no subscribers; the x value is passed on as given, in
            // screen coordinates.
            if (this.OnPositionChanged != null)
            {
                this.OnPositionChanged(this, new TimelinePanel.Events.PositionChangedEventArgs(fScreenXPosition, true));
            }
        }
    }
}
