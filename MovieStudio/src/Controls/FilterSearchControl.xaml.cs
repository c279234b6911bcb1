/*
 * Provides a search-and-filter bar whose visible checkboxes depend on the tab it serves, and
 * reports every filter change to listeners. All checkbox properties and FilterText read and write
 * one PreviewItemFilter instance. Each setter raises PropertyChanged for bindings and then
 * OnFilterChanged with that same instance. The ViewMode dependency property feeds
 * OnViewModeChanged, which sets the CLR ViewMode, stores m_ViewMode and reapplies visibility
 * through UpdateViewModeVisibility. Because that method touches named XAML elements, the Loaded
 * handler applies the mode once the control is built.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using MovieStudio.Classes.AccordionItems;
using Peru;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for FilterSearchControl.xaml
    /// </summary>
    public partial class FilterSearchControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Tab the control serves; md_MediaLibraryTab is 0 and the rest follow as 1 to 7.
        /// UpdateViewModeVisibility shows movie, picture and multimedia-audio boxes for
        /// md_MediaLibraryTab, text boxes for md_TextTab, intro and credit boxes for
        /// md_IntroCreditTab, and background and effect audio boxes for md_AudioTab; the other
        /// modes show no checkboxes.
        /// </summary>
        public enum Mode
        {
            md_MediaLibraryTab = 0,
            md_TransitionTab,
            md_IntroCreditTab,
            md_TextTab,
            md_VideoEffectTab,
            md_AudioTab,
            md_AnimationTab,
            md_StickerTab
        }
        /// <summary>
        /// Raised after any checkbox or FilterText setter runs, with the shared ItemFilter in the
        /// event args; it is raised even when the new value equals the old one.
        /// </summary>
        public event System.EventHandler<MovieStudio.TimelinePanel.Events.FilterChangedEventArgs> OnFilterChanged;
        /// <summary>
        /// Single filter state behind every checkbox property and FilterText; this instance is what
        /// is passed to FilterChangedEventArgs on every change.
        /// </summary>
        private PreviewItemFilter ItemFilter = new PreviewItemFilter();

        /// <summary>
        /// Backing value of the CLR ViewMode property, and the value UpdateViewModeVisibility
        /// actually reads.
        /// </summary>
        private Mode m_ViewMode;

        #region ModeAttribute

        /// <summary>
        /// Default md_MediaLibraryTab matches the constructor's m_ViewMode. WPF calls
        /// OnViewModeChanged only when the value changes, so the default never reaches the callback
        /// and is applied by the Loaded handler instead.
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register("ViewMode", typeof(Mode), typeof(FilterSearchControl), new PropertyMetadata(Mode.md_MediaLibraryTab, OnViewModeChanged));

        #endregion ModeAttribute

        public FilterSearchControl()
        {
            m_ViewMode = FilterSearchControl.Mode.md_MediaLibraryTab;
            InitializeComponent();
            // Visibility can only be applied once the named elements exist, hence the Loaded hook
            // rather than a call here.
            this.Loaded += new RoutedEventHandler(FilterSearchControl_Loaded);
            // Bindings in the XAML with no explicit source resolve against this control's own
            // properties, such as the checkbox flags and SearchIconVisible.
            this.DataContext = this;
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for one property name; with no subscribers it does nothing.
        /// </summary>
        internal void firePropertyChanged(String name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void FilterSearchControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the current mode, which the property callback never did if ViewMode kept its
            // default.
            UpdateViewModeVisibility();
            // Refreshes the search icon binding against the caption as it stands at load time.
            firePropertyChanged("SearchIconVisible");
        }

        public bool MovieChecked
        {
            get
            {
                // Each checkbox property maps to one FilterItemTypes key in EnabledItemTypes: the
                // getter reads that entry, and the setter writes it, notifies bindings, then
                // raises OnFilterChanged.
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Video];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Video] = value;
                firePropertyChanged("MovieChecked");
                // No old-versus-new comparison is made, so assigning the same value again still
                // notifies bindings and filter listeners.
                HandleFilterChanged();
            }
        }
        public bool PictureChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Picture];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Picture] = value;
                firePropertyChanged("PictureChecked");
                HandleFilterChanged();
            }
        }
        public bool AudioMultimediaChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Multimedia];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Multimedia] = value;
                firePropertyChanged("AudioMultimediaChecked");
                HandleFilterChanged();
            }
        }
        public bool AudioBackgroundChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Background];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Background] = value;
                firePropertyChanged("AudioBackgroundChecked");
                HandleFilterChanged();
            }
        }
        public bool AudioEffectChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Effects];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Effects] = value;
                firePropertyChanged("AudioEffectChecked");
                HandleFilterChanged();
            }
        }
        public bool PureTextChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_PureText];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_PureText] = value;
                firePropertyChanged("PureTextChecked");
                HandleFilterChanged();
            }
        }
        public bool SubtitleChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Subtitle];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Subtitle] = value;
                firePropertyChanged("SubtitleChecked");
                HandleFilterChanged();
            }
        }
        public bool FullscreenChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Fullscreen];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Fullscreen] = value;
                firePropertyChanged("FullscreenChecked");
                HandleFilterChanged();
            }
        }
        public bool IntroChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Intros];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Intros] = value;
                firePropertyChanged("IntroChecked");
                HandleFilterChanged();
            }
        }
        public bool CreditsChecked
        {
            get
            {
                return ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Credits];
            }
            set
            {
                ItemFilter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Credits] = value;
                firePropertyChanged("CreditsChecked");
                HandleFilterChanged();
            }
        }
        /// <summary>
        /// Sends the shared ItemFilter to OnFilterChanged subscribers; with none attached, the
        /// change lives only in ItemFilter.
        /// </summary>
        private void HandleFilterChanged()
        {
            if (OnFilterChanged != null)
                OnFilterChanged(this, new MovieStudio.TimelinePanel.Events.FilterChangedEventArgs(ItemFilter));
        }

        public string FilterText
        {
            get
            {
                return ItemFilter.FilterCaption;
            }
            set
            {
                ItemFilter.FilterCaption = value;
                firePropertyChanged("FilterText");
                // SearchIconVisible depends on the caption length, so it is re-notified on each
                // caption change; typing the first character turns the icon from Visible to
                // Collapsed.
                firePropertyChanged("SearchIconVisible");
                HandleFilterChanged();
            }
        }

        /// <summary>
        /// Property-changed callback for ViewModeProperty; forwards the new value to the CLR
        /// ViewMode setter, which stores it and refreshes visibility. The CLR setter writes only
        /// m_ViewMode, so setting ViewMode from code leaves the dependency property's value
        /// unchanged.
        /// </summary>
        public static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FilterSearchControl control = (FilterSearchControl)d;
            control.ViewMode = (FilterSearchControl.Mode)e.NewValue;
        }
        /// <summary>
        /// Shows each checkbox group only for its own tab and collapses the rest. Every group is
        /// set in both branches, so switching tabs hides the previous group. Needs
        /// InitializeComponent to have run, since it touches named elements.
        /// </summary>
        private void UpdateViewModeVisibility()
        {
            // Update Visibility of Checkboxes
            if (m_ViewMode == Mode.md_MediaLibraryTab)
            {
                MovieFilter.Visibility = System.Windows.Visibility.Visible;
                PictureFilter.Visibility = System.Windows.Visibility.Visible;
                AudioMultimediaFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MovieFilter.Visibility = System.Windows.Visibility.Collapsed;
                PictureFilter.Visibility = System.Windows.Visibility.Collapsed;
                AudioMultimediaFilter.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (m_ViewMode == Mode.md_TextTab)
            {
                PureTextFilter.Visibility = System.Windows.Visibility.Visible;
                SubtitleFilter.Visibility = System.Windows.Visibility.Visible;
                FullscreenFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                PureTextFilter.Visibility = System.Windows.Visibility.Collapsed;
                SubtitleFilter.Visibility = System.Windows.Visibility.Collapsed;
                FullscreenFilter.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (m_ViewMode == Mode.md_IntroCreditTab)
            {
                IntroFilter.Visibility = System.Windows.Visibility.Visible;
                CreditsFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                IntroFilter.Visibility = System.Windows.Visibility.Collapsed;
                CreditsFilter.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (m_ViewMode == Mode.md_AudioTab)
            {
                AudioBackgroundFilter.Visibility = System.Windows.Visibility.Visible;
                AudioEffectFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                AudioBackgroundFilter.Visibility = System.Windows.Visibility.Collapsed;
                AudioEffectFilter.Visibility = System.Windows.Visibility.Collapsed;
            }
            // Update the filtertext-Visibility
            if (m_ViewMode == Mode.md_TextTab ||
                m_ViewMode == Mode.md_AudioTab ||
                m_ViewMode == Mode.md_AnimationTab ||
                m_ViewMode == Mode.md_StickerTab)
            {
                UserFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else if (
                m_ViewMode == Mode.md_MediaLibraryTab ||
                m_ViewMode == Mode.md_AudioTab ||
                m_ViewMode == Mode.md_TransitionTab ||
                m_ViewMode == Mode.md_IntroCreditTab ||
                m_ViewMode == Mode.md_TextTab ||
                m_ViewMode == Mode.md_AnimationTab ||
                m_ViewMode == Mode.md_StickerTab
                )
            {
                UserFilter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Only md_VideoEffectTab reaches this branch, because every other Mode value
                // appears in one of the two conditions above.
                UserFilter.Visibility = System.Windows.Visibility.Collapsed;
            }
            // Notifies bindings under the name Visibility after the child elements have been
            // updated.
            firePropertyChanged("Visibility");
        }
        /// <summary>
        /// CLR view of the mode, backed by m_ViewMode; setting it reapplies checkbox and search-box
        /// visibility at once.
        /// </summary>
        public Mode ViewMode
        {
            get
            {
                return m_ViewMode;
            }
            set
            {
                m_ViewMode = value;
                UpdateViewModeVisibility();
            }
        }

        /// <summary>
        /// Visible while the caption is empty and collapsed once any text is entered; it reads
        /// FilterCaption.Length, so the caption is expected to be non-null.
        /// </summary>
        public Visibility SearchIconVisible
        {
            get
            {
                if (ItemFilter.FilterCaption.Length == 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
