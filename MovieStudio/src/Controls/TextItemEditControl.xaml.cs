/*
 * TextItemDataValueProvider adapts a TextItemData to ITextItemValueProvider, and
 * TextItemEditControl edits text, font, size, colour, transparency, alignment, effect and duration
 * through such a provider. SetItemDataAndListener picks the provider by item type and must run
 * before Init, because Init does nothing without a provider. Bound properties write straight into
 * the provider and call HandleItemChanged, which is suppressed while Init copies values into the
 * controls. The Loaded handler builds the size and effect lists once, and ViewMode and Init
 * together decide which groups of controls are visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.VideoPreview;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Forwards each value to and from the wrapped TextItemData and reports alignment, font styles
    /// and effects as available.
    /// </summary>
    internal class TextItemDataValueProvider : ITextItemValueProvider
    {
        private TextItemData m_Item = null;
        
        /// <summary>
        /// The item is stored as given; every member dereferences it, so a null item throws on
        /// first use.
        /// </summary>
        public TextItemDataValueProvider(TextItemData item)
        {
            m_Item = item;
        }

        public bool ContentAlignAvailable
        {
            get { return true; }
        }
        public bool FontStylesAvailable
        {
            get { return true; }
        }
        public bool FontEffectsAvailable
        {
            get { return true; }
        }

        public MovieStudioAlign ContentAlign
        {
            get { return m_Item.ContentAlign; }
            set { m_Item.ContentAlign = value; }
        }
        public String Text
        {
            get { return m_Item.Text; }
            set { m_Item.Text = value; }
        }
        public String FontFamily
        {
            get { return m_Item.FontFamily; }
            set { m_Item.FontFamily = value; }
        }
        public int FontStyles
        {
            get { return m_Item.FontStyles; }
            set { m_Item.FontStyles = value; }
        }
        public int FontSize
        {
            get { return m_Item.FontSize; }
            set { m_Item.FontSize = value; }
        }
        public MovieStudioColor FontColor
        {
            get { return m_Item.FontColor; }
            set { m_Item.FontColor = value; }
        }
        public TextItemData.FontEffect Effect
        {
            get { return m_Item.Effect; }
            set { m_Item.Effect = value; }
        }
    }

    /// <summary>
    /// This Control allows the user to edit a text item and set its  
    /// properties
    /// </summary>
    public partial class TextItemEditControl : ItemEditControl, INotifyPropertyChanged
    {
        #region enums
        /// <summary>
        /// Selects which control groups the ViewMode setter shows; None leaves visibility as
        /// declared in XAML.
        /// </summary>
        public enum ViewModes
        {
            None,
            TextDuration,
            AllExeptAlignment,
            AllExceptDuration
        }
        #endregion

        #region event definitions

        /// <summary>
        /// Carries the duration control's new Timestamp value.
        /// </summary>
        public delegate void OnDurationChangedHandler(object sender, double fNewDuration);

        public event OnDurationChangedHandler OnDurationChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region variable declarations

        /// <summary>
        /// Opacity is on a 0 to 100 scale; these bounds feed the slider in Init, and the default is
        /// used by the reset button.
        /// </summary>
        private double m_MaxOpacity = 100.0;
        private double m_DefaultOpacity = 100.0;
        
        // Used for initializing all the controls
        private ITextItemValueProvider m_TextItem = null;
        
        /// <summary>
        /// True while Init copies provider values into the controls, so that the resulting setter
        /// calls do not report item changes.
        /// </summary>
        private bool m_bBlockUpdate = false;

        /// <summary>
        /// The Loaded event can fire more than once, so this flag keeps the lists and the alignment
        /// subscription from being created twice.
        /// </summary>
        private bool m_bHandlersRegistered = false;
        private ObservableCollection<TextItemData.FontEffect> m_TextEffectList = null;
        private ObservableCollection<int> m_TextSizeList = null;
        /// <summary>
        /// Filled lazily by AvailiableFontFamilies and reused afterwards.
        /// </summary>
        private List<FontFamily> m_FontFamilies = null;
        /// <summary>
        /// Source string of the selected font; SelectedFontFamily builds a new FontFamily from it
        /// on every read.
        /// </summary>
        private string m_sSelectedFontFamily = null;
        /// <summary>
        /// Set during textBox_SizeChanged so that rewriting the text does not call
        /// HandleItemChanged.
        /// </summary>
        private bool m_bWindowResizing = false;
        private ViewModes m_ViewMode = ViewModes.None;
        private double m_MinOpacity = 0.0;
        #endregion

        #region construction, initialization and destruction

        /// <summary>
        /// Creates a control without an item; SetItemDataAndListener has to be called before Init
        /// for any value to load.
        /// </summary>
        public TextItemEditControl()
        {
            m_ViewMode = ViewModes.None;    // Default to having the 'Duration' control visible, as used initially when creating new 'Text' or 'Subtitle' effects.
            m_bBlockUpdate = false;
            this.InitializeComponent();

            this.DataContext = this;

            m_bWindowResizing = false;

            // controls initializing
            Loaded += TextItemEditControl_Loaded;
        }

        public TextItemEditControl(ItemData item, ItemEditControlListener listener) : 
            base(item, listener)
        {
            m_ViewMode = ViewModes.None;    // Default to having the 'Duration' control visible, as used initially when creating new 'Text' or 'Subtitle' effects.
            m_bBlockUpdate = false;
            this.InitializeComponent();

            SetItemDataAndListener(item, listener);

            this.DataContext = this;

            // controls initializing
            Loaded += TextItemEditControl_Loaded;
        }

        /// <summary>
        /// Chooses the value provider from the runtime type of the item. For any other type
        /// m_TextItem becomes null, and Init and the properties that check it then do nothing.
        /// </summary>
        public void SetItemDataAndListener(ItemData item, ItemEditControlListener listener)
        {
            m_ItemData = item;
            m_Listener = listener;
            if (m_ItemData is TextItemData)
            {
                m_TextItem = new TextItemDataValueProvider((TextItemData)m_ItemData);
            }
            else if (m_ItemData is ThemeItemDataSubtitleWithText)
            {
                m_TextItem = new ThemeItemTextDataValueProvider((ThemeItemDataSubtitleWithText)m_ItemData);
            }
            else if (m_ItemData is ThemeItemDataBackgroundWithText)
            {
                m_TextItem = new BackgroundItemTextDataValueProvider((ThemeItemDataBackgroundWithText)m_ItemData);
            }
            else
            {
                m_TextItem = null;
                return;
            }
        }

        /// <summary>
        /// Shows or collapses the bottom button grid; Collapsed also frees its layout space.
        /// </summary>
        public bool BottomButtonGridVisible
        {
            get {
                return (BottomButtonGrid.Visibility == Visibility.Visible);
            }
            set {
                BottomButtonGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the visibility of the control groups for the chosen mode; None changes nothing.
        /// Init runs later and can still change the effect, alignment and duration visibility.
        /// </summary>
        public ViewModes ViewMode
        {
            get {
                return m_ViewMode;
            }
            set {
                m_ViewMode = value;
                if (ViewModes.AllExceptDuration == m_ViewMode)
                {
                    this.effectGrid.Visibility = Visibility.Visible;
                    this.FontDescription.Visibility = Visibility.Visible;
                    this.FontCombo.Visibility = Visibility.Visible;
                    this.ColorDescription.Visibility = Visibility.Visible;
                    this.colorPicker.Visibility = Visibility.Visible;
                    this.SizeDescription.Visibility = Visibility.Visible;
                    this.textHeightBox.Visibility = Visibility.Visible;
                    this.TransparencyControl.Visibility = Visibility.Visible;
                    this.AlignmentBig.Visibility = Visibility.Visible;
                    this.durationGrid.Visibility = Visibility.Collapsed;
                }
                else if (ViewModes.AllExeptAlignment == m_ViewMode)
                {
                    this.effectGrid.Visibility = Visibility.Visible;
                    this.FontDescription.Visibility = Visibility.Visible;
                    this.FontCombo.Visibility = Visibility.Visible;
                    this.ColorDescription.Visibility = Visibility.Visible;
                    this.colorPicker.Visibility = Visibility.Visible;
                    this.SizeDescription.Visibility = Visibility.Visible;
                    this.textHeightBox.Visibility = Visibility.Visible;
                    this.TransparencyControl.Visibility = Visibility.Visible;
                    this.AlignmentBig.Visibility = Visibility.Collapsed;
                    this.durationGrid.Visibility = Visibility.Visible;
                }
                else if (ViewModes.TextDuration == m_ViewMode)
                {
                    this.effectGrid.Visibility = Visibility.Collapsed;
                    this.FontDescription.Visibility = Visibility.Collapsed;
                    this.FontCombo.Visibility = Visibility.Collapsed;
                    this.ColorDescription.Visibility = Visibility.Collapsed;
                    this.colorPicker.Visibility = Visibility.Collapsed;
                    this.SizeDescription.Visibility = Visibility.Collapsed;
                    this.textHeightBox.Visibility = Visibility.Collapsed;
                    this.TransparencyControl.Visibility = Visibility.Collapsed;
                    this.AlignmentBig.Visibility = Visibility.Collapsed;
                    this.durationGrid.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Runs one-time setup on the first load, and refreshes the colour picker texts on every
        /// load.
        /// </summary>
        void TextItemEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (false == m_bHandlersRegistered)
            {
                
                this.AlignmentBig.OnAlignChanged += AlignChangedHandler;
                
                m_TextSizeList = new ObservableCollection<int>();
                // Font sizes from 6 to 160 inclusive, 155 entries in all.
                for (int nTextsize = 6; nTextsize <= 160; nTextsize++)
                {
                    m_TextSizeList.Add(nTextsize);
                }
                notifyPropertyChanged("TextSizeList");

                m_TextEffectList = new ObservableCollection<TextItemData.FontEffect>();
                // Adds every value of the effect enum in declaration order.
                foreach (TextItemData.FontEffect effect in Enum.GetValues(typeof(TextItemData.FontEffect)))
                {
                    m_TextEffectList.Add(effect);
                }
                notifyPropertyChanged("TextEffectItems");
           }
            m_bHandlersRegistered = true;
            utils.SetColorPickerTexts(this.colorPicker);
        }

        /// <summary>
        /// Sorts font families by their string form, ordinal and case-insensitive.
        /// </summary>
        private int sortByFontFamilyName(FontFamily x, FontFamily y)
        {
            return string.Compare(x.ToString(), y.ToString(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the effect with value zero when there is no provider or the provider has no
        /// effects.
        /// </summary>
        public TextItemData.FontEffect SelectedTextEffect
        {
            get
            {
                if (m_TextItem == null)
                {
                    return 0;
                }
                if (m_TextItem.FontEffectsAvailable)
                {
                    return m_TextItem.Effect;
                }
                return 0;
            }
            set 
            {
                // Ignored when the provider has no effects.
                if (m_TextItem.FontEffectsAvailable)
                {
                    m_TextItem.Effect = value;    
                    this.notifyPropertyChanged("SelectedTextEffect");
                    // Reports the change unless Init is in progress.
                    HandleItemChanged(false);
                }
            }
        }

        public ObservableCollection<TextItemData.FontEffect> TextEffectItems
        {
            get
            {
                return m_TextEffectList;
            }
        }

        /// <summary>
        /// Subscribed in the Loaded handler; it stores the new alignment only when the provider
        /// supports alignment.
        /// </summary>
        public void AlignChangedHandler(MovieStudioAlign align)
        {
            if (m_TextItem.ContentAlignAvailable == false)
            {
                return;
            }
            m_TextItem.ContentAlign = align;
            HandleItemChanged(false);
        }
        
        /// <summary>
        /// -1 means there is no initial duration, so the duration grid is collapsed whenever the
        /// effect grid is hidden.
        /// </summary>
        public override void Init()
        {
            Init(-1);
        }

        /// <summary>
        /// Copies provider values into the controls. Setters such as TextHeight and
        /// SelectedFontFamily, and the text box change handler, write the same values back and call
        /// HandleItemChanged, which m_bBlockUpdate makes a no-op here.
        /// </summary>
        public void Init(double fInitialDuration)
        {
            if (m_TextItem != null)
            {
                m_bBlockUpdate = true;

                this.textBox.Text = m_TextItem.Text;
                

                colorPicker.SelectedColor = MovieStudioColorUtils.ToWindowsMediaDrawingColor(m_TextItem.FontColor);
                TransparencySlider.Minimum = m_MinOpacity;
                TransparencySlider.Maximum = m_MaxOpacity;
                TransparencySlider.SmallChange = 1.0;
                TransparencySlider.LargeChange = 1.0;
                TransparencySlider.TickFrequency = 1.0;
                TransparencySlider.IsSnapToTickEnabled = true;

                // For example, alpha 128 gives 128 / 2.55 = 50.2, plus 0.5, truncated to 50.
                TransparencySlider.Value = FontColorAlphaValue; // Use the public member.
                        
                    

                if (m_TextItem.ContentAlignAvailable)
                {
                    AlignmentBig.Align = m_TextItem.ContentAlign;
                    AlignmentBig.Visibility = Visibility.Visible;
                }
                else
                {
                    AlignmentBig.Visibility = Visibility.Collapsed;
                }

                String sFont = m_TextItem.FontFamily;

                // An empty font name falls back to the first entry of the sorted available list.
                if (!sFont.Equals(""))
                {
                    SelectedFontFamily = new FontFamily(sFont);
                }
                else
                {
                    // Reading AvailiableFontFamilies builds and sorts the list on first use.
                    SelectedFontFamily = AvailiableFontFamilies.ToArray()[0];
                }

                TextHeight = m_TextItem.FontSize;

                // Duration visibility is decided only when the effect grid is hidden; otherwise
                // durationGrid keeps the state set by ViewMode.
                if (m_TextItem.FontEffectsAvailable && m_ViewMode != ViewModes.TextDuration)
                {
                    this.effectGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    // The duration is shown only when a non-negative duration was passed and the
                    // mode is not AllExceptDuration.
                    this.effectGrid.Visibility = Visibility.Collapsed;

                    // Do not initialise duration value, via this method, when controls are used for simple colour grading properties, e.g. on 'Basic Video' effect. 
                    if (fInitialDuration >= 0 && m_ViewMode != ViewModes.AllExceptDuration)
                    {
                        durationControl.Timestamp = fInitialDuration; // Used when creating new text effects, and setting default duration. Some effects in MV5 were getting a zero duration.
                        durationGrid.Visibility = Visibility.Visible; 
                    }
                    else
                    {
                        durationGrid.Visibility = Visibility.Collapsed;
                    }
                }

                m_bBlockUpdate = false;
            }
        }


        #endregion

        #region Data Properties (public)

        /// <summary>
        /// 280 when the alignment control is visible, otherwise 120. The value is computed on each
        /// read and no change notification is raised for it.
        /// </summary>
        public double MinWidthFirstColumn
        {
            get
            { 
                /* Set a width so that the content of the first column in grid becomes visible.
                 * Setting the width to NaN makes the content "invisible" */
                if (AlignmentBig.Visibility == Visibility.Visible)
                {
                    return 280;
                }
                else
                {
                    return 120;
                }
            }
        }

        /// <summary>
        /// Right-aligns the duration control only in TextDuration mode.
        /// </summary>
        public System.Windows.HorizontalAlignment DurationHorizontalAlignment
        {
            get
            {
                if (ViewMode == ViewModes.TextDuration)
                {
                    return System.Windows.HorizontalAlignment.Right;
                }
                return System.Windows.HorizontalAlignment.Left;

            }
        }

        #endregion

        #region Interop Methods and Logic

        #endregion

        #region Methods and Data Properties (protected)

        #endregion

        #region Methods and Data Properties (private)
        #endregion


        #region helper classes
        #endregion

        #region EventHandlers


        #endregion

        #region init/update methods

        /// <summary>
        /// Skips change propagation while Init is loading values.
        /// </summary>
        protected override void HandleItemChanged(bool bForceNewItemDatas)
        {
            if (m_bBlockUpdate)
            {
                return;
            }
            base.HandleItemChanged(bForceNewItemDatas);
        }

        /// <summary>
        /// Adds nothing beyond the base implementation.
        /// </summary>
        public override void AddAllEmptyEffectsToItem(ItemData item)
        {
            /* Called when we have an empty effect item. Use this to update the item to what was changed during the editing.
             * Currently only used in the TextItemEditControl*/
            base.AddAllEmptyEffectsToItem(item);
        }

        public override void DoLiveUpdate(VideoPreview Preview)
        {
        }
        #endregion

        /// <summary>
        /// Copies the text box into the provider on every change. The item change is reported only
        /// when the change does not come from the resize workaround, and is also suppressed during
        /// Init.
        /// </summary>
        void text_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_TextItem == null)
            {
                return;
            }
            m_TextItem.Text = this.textBox.Text;
            if (m_bWindowResizing == false)
            {
                HandleItemChanged(false);
            }
        }

        /// <summary>
        /// Forwards the new timestamp to OnDurationChanged subscribers without any m_bBlockUpdate
        /// check.
        /// </summary>
        private void durationControl_OnTimestampChanged(object sender, EventArgs e)
        {
            OnDurationChanged?.Invoke(this, durationControl.Timestamp);
        }
        

        /// <summary>
        /// Falls back to 6, the smallest entry in TextSizeList, when there is no provider.
        /// </summary>
        public int TextHeight
        {
            get
            {
                if (m_TextItem != null)
                {
                    return m_TextItem.FontSize;
                }
                return 6;
            }
            set
            {
                if (m_TextItem != null)
                {
                    m_TextItem.FontSize = value;
                }
                this.notifyPropertyChanged("TextHeight");
                HandleItemChanged(false);
            }
        }

        /// <summary>
        /// Returns values between 0 and 100
        /// </summary>
        public double FontColorAlphaValue
        {
            // Converts alpha 0 to 255 into a percentage, rounded to the nearest whole number; for
            // example 255 gives 100.5, which becomes 100.
            get
            {
                return (int)((FontColor.A / 2.55) + 0.5);
            }
            set
            {
                Color tmp = FontColor;
                // Truncates rather than rounds: 50 becomes 127.5 and then 127, which the getter
                // turns back into 50.
                tmp.A = (byte)(value * 2.55);
                FontColor = tmp;
            }
        }

        /// <summary>
        /// Exposes the colour as fully opaque; the setter replaces only R, G and B, so the current
        /// transparency is kept.
        /// </summary>
        public Color FontColorNoAlpha
        {
            get
            {
                Color col = FontColor;
                col.A = 255;
                return col;
            }
            set
            {
                Color tmp = FontColor;
                
                tmp.R = value.R;
                tmp.G = value.G;
                tmp.B = value.B;
                
                FontColor = tmp;
            }
        }

        /// <summary>
        /// Converts between the provider's colour type and a WPF Color, returning Black when there
        /// is no provider. The setter notifies only FontColor, not the derived alpha or no-alpha
        /// properties.
        /// </summary>
        public Color FontColor
        {
            get
            {
                if (m_TextItem != null)
                {
                    return MovieStudioColorUtils.ToSystemMediaColor(m_TextItem.FontColor);
                }
                return System.Windows.Media.Colors.Black;
            }
            set
            {
                if (m_TextItem != null)
                {
                    m_TextItem.FontColor = MovieStudioColorUtils.FromSystemColor(value);
                    HandleItemChanged(false);
                }
                this.notifyPropertyChanged("FontColor");
            }
        }
        private void notifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Built once: the system font families, plus every font declared by each theme from the
        /// primary and secondary theme locations, sorted by name.
        /// </summary>
        public ICollection<FontFamily> AvailiableFontFamilies
        {
            get
            {
                if (m_FontFamilies == null)
                {
                    m_FontFamilies = Common.FontUtil.GetAvailableFontFamilies();

                    ThemeManager themeManager = ThemeManager.Get(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary), Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesSecondary));

                    if (themeManager != null)
                    {
                        for (int n = 0; n < themeManager.ThemeCount; n++)
                        {
                            ThemeXml themeFile = themeManager.GetTheme(n);
                            if (themeFile != null)
                            {
                                for (int nfont = 0; nfont < themeFile.ThemeFontCount; nfont++)
                                {
                                    ThemeFont themeFont = themeFile.GetThemeFont(nfont);
                                    if (themeFont != null)
                                    {
                                        // Theme font URIs are resolved relative to the folder that
                                        // contains the theme file, and the font's name selects the
                                        // family inside that location.
                                        Peru.Uri pFontUri = new Peru.Uri(themeFile.ThemeURI.ParentFolderURI, themeFont.Uri);
                                        m_FontFamilies.Add(new FontFamily(new Uri(pFontUri.ToString()), themeFont.Name));
                                    }
                                }
                            }
                        }
                    }
                    m_FontFamilies.Sort(sortByFontFamilyName);
                }
                return m_FontFamilies;
            }
        }

        /// <summary>
        /// Returns null until a family is set. The setter stores the family's Source in the
        /// provider and reports the change.
        /// </summary>
        public FontFamily SelectedFontFamily
        {
            get
            {
                if (m_sSelectedFontFamily == null)
                {
                    return null;
                }
                return new FontFamily(m_sSelectedFontFamily);
            }
            set
            {
                m_TextItem.FontFamily = value.Source;
                m_sSelectedFontFamily = m_TextItem.FontFamily;
                this.notifyPropertyChanged("SelectedFontFamily");
                this.notifyPropertyChanged("AvailiableTypefaces");
                HandleItemChanged(false);
            }
        }

        public ObservableCollection<int> TextSizeList
        {
            get
            {
                return m_TextSizeList;
            }
        }

        /* Used so that the textBox does not jump when we resize the window (backdrop window is pressed all the way to the  
         * left side */

        private void textBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes trigger the workaround.
            if (!e.WidthChanged)
            {
                return;
            }
            // Clearing and restoring Text raises text_TextChanged twice; this flag stops those
            // calls from reporting item changes, but the provider still receives the text.
            m_bWindowResizing = true;

            int oldCaretIndex = textBox.CaretIndex;
            string tmp = textBox.Text;
            textBox.Text = "";
            textBox.Text = tmp;
            // Setting Text moves the caret, so the earlier position is restored.
            textBox.CaretIndex = oldCaretIndex;
            m_bWindowResizing = false;
        }

        /// <summary>
        /// Clamps the value to the slider range when the slider exists, so 120 becomes 100. The
        /// FontColor setter already calls HandleItemChanged, so one assignment reports the change
        /// twice.
        /// </summary>
        public double Transparency
        {
            get
            {
                return FontColorAlphaValue;
            }
            set
            {
                double tr = value;
                if (TransparencySlider != null)
                {
                    tr = Math.Max(TransparencySlider.Minimum, Math.Min(TransparencySlider.Maximum, tr));
                }

                FontColorAlphaValue = tr;

                HandleItemChanged(false);
            }
        }

        /// <summary>
        /// Restores the default opacity of 100 and notifies Transparency so the bound slider reads
        /// it again.
        /// </summary>
        private void TransparencyResetButton_Click(object sender, RoutedEventArgs e)
        {
            Transparency = m_DefaultOpacity;

            notifyPropertyChanged("Transparency");
        }
    }
}
