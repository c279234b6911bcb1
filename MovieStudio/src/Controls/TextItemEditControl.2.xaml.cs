/*
 * Provides an editor for an item's text: the text itself, font family, size, colour, alignment,
 * effect, and an optional duration. All access goes through an ITextItemValueProvider adapter
 * chosen by the item's concrete type. Init copies the item's values into the controls while
 * m_bBlockUpdate suppresses change reports. After that, every bound setter writes back through the
 * adapter and calls HandleItemChanged. On first load the control fills the size list (6 to 160)
 * and the effect list. The font list is built lazily from system fonts plus every theme font, then
 * sorted. Duration edits are passed on through OnDurationChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;

using MovieStudio.Classes;
using Microsoft.Win32;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Dialogs;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Adapter with full capability: every availability flag is true, and each property reads or
    /// writes the wrapped TextItemData directly.
    /// </summary>
    internal class TextItemDataValueProvider : ITextItemValueProvider
    {
        private MovieStudio.Interop.ItemData.TextItemData m_Item;

        public TextItemDataValueProvider(MovieStudio.Interop.ItemData.TextItemData item)
        {
            m_Item = item;
        }

        public bool ContentAlignAvailable { get { return true; } }
        public bool FontStylesAvailable { get { return true; } }
        public bool FontEffectsAvailable { get { return true; } }
        public MovieStudioAlign ContentAlign { get { return m_Item.ContentAlign; } set { m_Item.ContentAlign = value; } }
        public string Text { get { return m_Item.Text; } set { m_Item.Text = value; } }
        public string FontFamily { get { return m_Item.FontFamily; } set { m_Item.FontFamily = value; } }
        public int FontStyles { get { return m_Item.FontStyles; } set { m_Item.FontStyles = value; } }
        public int FontSize { get { return m_Item.FontSize; } set { m_Item.FontSize = value; } }
        public MovieStudioColor FontColor { get { return m_Item.FontColor; } set { m_Item.FontColor = value; } }
        public MovieStudio.Interop.ItemData.TextItemData.FontEffect Effect { get { return m_Item.Effect; } set { m_Item.Effect = value; } }
    }



    public partial class TextItemEditControl : ItemEditControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the duration control's new timestamp whenever that timestamp changes.
        /// </summary>
        public delegate void OnDurationChangedHandler(object sender, double fNewDuration);
        public event PropertyChangedEventHandler PropertyChanged;
        public event OnDurationChangedHandler OnDurationChanged;

        /// <summary>
        /// Null for the designer constructor or an unsupported item type, in which case Init
        /// returns without touching the UI.
        /// </summary>
        private ITextItemValueProvider m_TextItem;
        /// <summary>
        /// True while Init populates the controls, so the setters it triggers do not report item
        /// changes.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// Keeps the Loaded setup to one run even if the control is loaded again.
        /// </summary>
        private bool m_bHandlersRegistered;

        private ObservableCollection<MovieStudio.Interop.ItemData.TextItemData.FontEffect> m_TextEffectList;
        private ObservableCollection<int> m_TextSizeList;
        private List<FontFamily> m_FontFamilies;
        private string m_sSelectedFontFamily;
        /// <summary>
        /// True only inside textBox_SizeChanged, while the text is reassigned.
        /// </summary>
        private bool m_bWindowResizing;

        /// <summary>
        /// Without an item, m_TextItem stays null, so the getters return their fallbacks.
        /// </summary>
        public TextItemEditControl() //Only for the XAML designer
        {
            m_bBlockUpdate = false;
            InitializeComponent();
            this.DataContext = this;
            m_bWindowResizing = false;


            this.Loaded += new RoutedEventHandler(TextItemEditControl_Loaded);
        }

        public TextItemEditControl(ItemData item, ItemEditControlListener listener)
            :base(item, listener)
        {
            m_bBlockUpdate = false;
            InitializeComponent();
            // Picks the value-provider adapter for the item; the base constructor alone does not
            // set m_TextItem.
            SetItemDataAndListener(item, listener);
            this.DataContext = this;

            this.Loaded += new RoutedEventHandler(TextItemEditControl_Loaded);
        }

        public void SetItemDataAndListener(ItemData item, ItemEditControlListener listener)
        {
            m_ItemData = item;
            m_Listener = listener;

            // Any other item type leaves m_TextItem null.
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
                //Invalid item assigned to the text item editing box
                m_TextItem = null;
            }
        }

        public bool BottomButtonGridVisible
        {
            get
            {
                // Reports true only when the grid is Visible; it maps to Visible or Collapsed.
                return (BottomButtonGrid.Visibility == Visibility.Visible);
            }
            set
            {
                BottomButtonGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool MinimizedView
        {
            get
            {
                // Infers the state from textFontPanel alone, which the setter always changes
                // together with the colour and height panels.
                return textFontPanel.Visibility == Visibility.Collapsed;
            }

            set
            {
                // Minimized hides the font, colour and height panels and moves durationGrid to
                // column 0 across two columns, horizontal and right-aligned. Otherwise it goes
                // back to column 1, vertical and left-aligned. Init reads this value, so set it
                // before calling Init.
                if (value == true)
                {
                    textFontPanel.Visibility = Visibility.Collapsed;
                    textColorPanel.Visibility = Visibility.Collapsed;
                    textHeightPanel.Visibility = Visibility.Collapsed;

                    durationGrid.Orientation = Orientation.Horizontal;
                    durationGrid.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetColumn(durationGrid, 0);
                    Grid.SetColumnSpan(durationGrid, 2);
                }
                else
                {
                    textFontPanel.Visibility = Visibility.Visible;
                    textColorPanel.Visibility = Visibility.Visible;
                    textHeightPanel.Visibility = Visibility.Visible;

                    durationGrid.Orientation = Orientation.Vertical;
                    durationGrid.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumn(durationGrid, 1);
                    Grid.SetColumnSpan(durationGrid, 1);
                }
            }
        }



        private void TextItemEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_bHandlersRegistered == false)
            {
                // Registered inside the guard so the alignment handler is attached only once.
                Alignment.OnAlignChanged += new AlignmentControl.AlignChangedHandler(AlignChangedHandler);


                //Initialize the textheight items
                m_TextSizeList = new ObservableCollection<int>();
                // Inclusive range, giving 155 sizes from 6 to 160.
                for (int i = 6; i <= 160; ++i)
                {
                    m_TextSizeList.Add(i);
                }
                notifyPropertyChanged("TextSizeList");

                //Initialize the effect items
                m_TextEffectList = new ObservableCollection<TextItemData.FontEffect>();
                // Every FontEffect value, in the order Enum.GetValues returns them.
                foreach (TextItemData.FontEffect x in Enum.GetValues(typeof(TextItemData.FontEffect)))
                    m_TextEffectList.Add(x);
                notifyPropertyChanged("TextEffectItems");
            }
            m_bHandlersRegistered = true;

            // Runs on every load, unlike the setup above.
            MovieStudio.Classes.utils.SetColorPickerTexts(colorPicker);
        }

        //Primitive alphabetic sorting for FontFamilyNames...
        private int sortByFontFamilyName(FontFamily x, FontFamily y)
        {
            // Orders by the family's string form, ignoring case. Names that differ only in case
            // compare equal, and List.Sort does not keep their order stable.
            return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public TextItemData.FontEffect SelectedTextEffect
        {
            get 
            {
                // Falls back to the enum's zero value when there is no provider or the provider
                // has no effects.
                if (m_TextItem == null)
                    return 0;

                if (m_TextItem.FontEffectsAvailable)
                    return m_TextItem.Effect;
                else
                    return 0;
            }
            set
            {
                // Writes are ignored when effects are unavailable, so a provider whose Effect
                // throws NotSupportedException is never touched.
                if (m_TextItem.FontEffectsAvailable)
                {
                    m_TextItem.Effect = value;
                    notifyPropertyChanged("SelectedTextEffect");
                    HandleItemChanged();
                }
            }
        }
        public ObservableCollection<TextItemData.FontEffect> TextEffectItems { get { return m_TextEffectList; } }

        public void AlignChangedHandler(MovieStudioAlign align)
        {
            // Skipped for providers without alignment, whose ContentAlign throws
            // NotSupportedException.
            if (!m_TextItem.ContentAlignAvailable)
                return;

            m_TextItem.ContentAlign = align;
            HandleItemChanged();
        }

        override public void Init()
        {
            // -1 means "no initial duration", which collapses the duration grid in the no-effects
            // branch of Init.
            Init(-1.0d);
        }

        public void Init(double fInitialDuration)
        {
            if (m_TextItem == null)
                return;

            // Every setter used below calls HandleItemChanged, which this flag turns into a no-op
            // until the end of Init.
            m_bBlockUpdate = true;

            textBox.Text = m_TextItem.Text;
            colorPicker.SelectedColor = Classes.MovieStudioColorUtils.ToWindowsMediaDrawingColor(m_TextItem.FontColor);

            if (m_TextItem.ContentAlignAvailable)
            {
                Alignment.Align = m_TextItem.ContentAlign;
                Alignment.Visibility = Visibility.Visible;
            }
            else
                Alignment.Visibility = Visibility.Collapsed;

            string sFamilyName = m_TextItem.FontFamily;
            // An empty stored name falls back to the first entry of the sorted list. Because the
            // setter writes back to the item, that fallback becomes the item's font.
            if (sFamilyName.Equals("") == false)
            {
                SelectedFontFamily = new FontFamily(sFamilyName);
            }
            else
            {
                SelectedFontFamily = AvailiableFontFamilies.ToArray()[0];
            }

            // The setter writes the same size back and raises TextHeight for the bindings.
            TextHeight = m_TextItem.FontSize;


            // Only one of the two grids can be changed here. A full TextItemData that is not
            // minimized shows effects and leaves durationGrid alone. A subtitle item with
            // Init(3.5) hides effects and shows the duration grid set to 3.5, while Init() hides
            // it.
            if (m_TextItem.FontEffectsAvailable && MinimizedView == false)
            {
                this.effectGrid.Visibility = Visibility.Visible;
            }
            else
            {
                this.effectGrid.Visibility = Visibility.Collapsed;

                if (fInitialDuration >= 0)
                {
                    durationControl.Timestamp = fInitialDuration;
                    durationGrid.Visibility = Visibility.Visible;
                }
                else
                    durationGrid.Visibility = Visibility.Collapsed;
            }

            m_bBlockUpdate = false;
        }

        protected override void HandleItemChanged()
        {
            // Suppresses change reports during Init.
            if (m_bBlockUpdate)
                return;

            base.HandleItemChanged();
        }

        private void text_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_TextItem != null)
            {
                m_TextItem.Text = textBox.Text;
                // During a resize the text is still copied to the item; only the change report is
                // skipped.
                if (m_bWindowResizing == false)
                {
                    HandleItemChanged();
                }
            }
        }

        private void durationControl_OnTimestampChanged(object sender, EventArgs e)
        {
            if (OnDurationChanged != null)
                OnDurationChanged(this, durationControl.Timestamp);            
        }

        public int TextHeight
        {
            get
            {
                // 6 matches the smallest entry in TextSizeList.
                if (m_TextItem != null)
                    return m_TextItem.FontSize;
                else
                    return 6;
            }
            set
            {
                // The notification and change report happen even without a provider;
                // HandleItemChanged itself checks m_bBlockUpdate.
                if (m_TextItem != null)
                    m_TextItem.FontSize = value;
                    
                notifyPropertyChanged("TextHeight");            
                HandleItemChanged();
            }
        }

        public System.Windows.Media.Color FontColor
        {
            get
            { 
                if (m_TextItem != null)
                    return Classes.MovieStudioColorUtils.ToSystemMediaColor(m_TextItem.FontColor);

                // Black is the fallback shown when there is no provider.
                return Colors.Black;
            }
            set
            {
                if (m_TextItem != null)
                {
                    // Converted to the item's colour type; only in this case is an item change
                    // reported, while the notification always fires.
                    m_TextItem.FontColor = Classes.MovieStudioColorUtils.FromSystemColor(value);
                    HandleItemChanged();
                }

                notifyPropertyChanged("FontColor");
            } 
        }


        private void notifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public ICollection<FontFamily> AvailiableFontFamilies
        {
            get
            {
                // Built once per control and cached; later calls return the same list.
                if (m_FontFamilies != null)
                    return m_FontFamilies;

                m_FontFamilies = Common.FontUtil.GetAvailableFontFamilies();


                // For each theme font, a URI is resolved against the theme's parent folder and
                // added under the font's own name. Null themes and fonts are skipped.
                ThemeManager themeManager = ThemeManager.Get(Moviestudio.Instance.ThemeBaseURI);
                if (themeManager != null)
                {
                    for (int i = 0; i < themeManager.ThemeCount; i++)
                    {
                        ThemeXml theme = themeManager.GetTheme(i);
                        if (theme != null)
                        {
                            for (int j = 0; j < theme.ThemeFontCount; j++)
                            {
                                ThemeFont themeFont = theme.GetThemeFont(j);
                                if (themeFont != null)
                                {
                                    Peru.Uri fontURI = new Peru.Uri(theme.ThemeURI.ParentFolderURI, themeFont.Uri);
                                    m_FontFamilies.Add(new FontFamily(new Uri(fontURI.ToString()), themeFont.Name));
                                }
                            }
                        }
                    }
                }


                //Sort alphabetically
                m_FontFamilies.Sort(sortByFontFamilyName);

                // The sort covers system and theme fonts together, so theme fonts are mixed into
                // the alphabetical order.
                return m_FontFamilies;
            }
        }

        public FontFamily SelectedFontFamily
        {
            get
            {
                // Only the family name is stored, and each get builds a new FontFamily from it.
                if (m_sSelectedFontFamily == null)
                    return null;
                else
                    return new FontFamily(m_sSelectedFontFamily);
            }
            set
            {
                // m_TextItem must be non-null. The stored name is read back from the provider
                // after the write, so it reflects whatever the item kept.
                m_TextItem.FontFamily = value.Source;
                m_sSelectedFontFamily = m_TextItem.FontFamily;
                notifyPropertyChanged("SelectedFontFamily");
                notifyPropertyChanged("AvailiableTypefaces");
                HandleItemChanged();
            }
        }

        /// <summary>
        /// Filled once in the Loaded handler, and null until then.
        /// </summary>
        public ObservableCollection<int> TextSizeList { get { return m_TextSizeList; } }

        private void textBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes are ignored.
            if (!e.WidthChanged)
                return;

            // Clears and reassigns the same text, then restores the caret. With the flag set, the
            // TextChanged events this causes copy the text without reporting an item change.
            m_bWindowResizing = true;
            int i = textBox.CaretIndex;
            string s = textBox.Text;
            textBox.Text = "";
            textBox.Text = s;
            textBox.CaretIndex = i;
            m_bWindowResizing = false;
        }
    }
}
