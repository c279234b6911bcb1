/*
 * Edits an item's audio effects: a volume slider, a normalize flag and a 10-band equalizer with a
 * preset combo box. The constructor reads the normalize factor from the item and builds the
 * equalizer grid. Init then loads the item's effects into afValue and the working equalizer
 * m_DummyEffekt, and strips the volume and equalizer effects from the item. Edits change only
 * afValue and m_DummyEffekt until getModifiedItemData rebuilds the item's effects from them and
 * returns a clone. m_IsAutoSet stops the slider and combo handlers from feeding back into each
 * other, and m_bBlockUpdate keeps Init's own changes from reaching the listener.
 */
using MovieStudio.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for AudioEffectsControl.xaml
    /// </summary>
    public partial class AudioEffectsControl : ItemEditControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Indexes into the afDefault, afMin, afMax and afValue arrays.
        /// </summary>
        private static int idNormalize = 0;
        private static int idVolume = 1;
        /// <summary>
        /// Array length, one past the last index, not a slot of its own.
        /// </summary>
        private static int idMaxValue = 2;

        /// <summary>
        /// Assigned in the constructor; no member shown here reads it again.
        /// </summary>
        private FilterEffectsProvider m_EffectsProvider;
        /// <summary>
        /// Only one of these two casts may succeed. Every read and write path checks both fields
        /// for null, so any other item type leaves both null and the effect code does nothing.
        /// </summary>
        private MovieStudio.Interop.ItemData.AudioItemData m_AudioItem;
        private MovieStudio.Interop.ItemData.VideoItemData m_VideoItem;

        /// <summary>
        /// Working equalizer that holds the current preset and band values; it is never added to
        /// the item itself. UpdateItemEffectData adds a copy.
        /// </summary>
        private MovieStudio.Interop.ItemData.AudioEqualizerEffect m_DummyEffekt = new MovieStudio.Interop.ItemData.AudioEqualizerEffect();

        /// <summary>
        /// While true, HandleItemChanged returns before telling the base class, so loading values
        /// in Init raises no change.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// Volume factor of the item's first normalize effect, or 1.0 if it has none;
        /// UpdateItemEffectData writes it back when normalize is on.
        /// </summary>
        private double m_fNormalizeFactor;

        double[] afDefault = new double[idMaxValue];
        double[] afMin = new double[idMaxValue];
        double[] afMax = new double[idMaxValue];
        /// <summary>
        /// Working values in slider units: volume from -100 to 100, and normalize as 1 for on and
        /// -1 for off.
        /// </summary>
        double[] afValue = new double[idMaxValue];

        /// <summary>
        /// While true, combo and slider handlers skip their work, so setting one control from code
        /// does not rewrite the other.
        /// </summary>
        private bool m_IsAutoSet;
        private List<MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum> m_Presets;

        public event PropertyChangedEventHandler PropertyChanged;

        public AudioEffectsControl(MovieStudio.Interop.ItemData.ItemData item, ItemEditControlListener listener, FilterEffectsProvider EffectsProvider)
            : base(item, listener)
        {
            m_bBlockUpdate = false;
            m_EffectsProvider = EffectsProvider;
            m_AudioItem = m_ItemData as MovieStudio.Interop.ItemData.AudioItemData;
            m_VideoItem = m_ItemData as MovieStudio.Interop.ItemData.VideoItemData;
            m_DummyEffekt.Preset = MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear;
            m_fNormalizeFactor = 1.0;

            if (m_AudioItem != null)
            {
                // Stops at the first normalize effect. When both casts succeed, a normalize effect
                // on the video item's audio replaces the value found here.
                for (int i = 0; i < m_AudioItem.EffectCount; i++)
                {
                    if (m_AudioItem.GetEffect(i) is MovieStudio.Interop.ItemData.AudioNormalizeEffect)
                    {
                        m_fNormalizeFactor = ((MovieStudio.Interop.ItemData.AudioNormalizeEffect)m_AudioItem.GetEffect(i)).VolumeFactor;
                        break;
                    }
                }
            }

            if (m_VideoItem != null)
            {
                for (int i = 0; i < m_VideoItem.AudioEffectCount; i++)
                {
                    if (m_VideoItem.GetAudioEffect(i) is MovieStudio.Interop.ItemData.AudioNormalizeEffect)
                    {
                        m_fNormalizeFactor = ((MovieStudio.Interop.ItemData.AudioNormalizeEffect)m_VideoItem.GetAudioEffect(i)).VolumeFactor;
                        break;
                    }
                }
            }

            InitializeComponent();
            DataContext = this;
            // Keeps the combo selection set below from running the preset logic.
            m_IsAutoSet = true;
            createEqualizerControlGrid();
            // Holds every value of the preset enum.
            m_Presets = Enum.GetValues(typeof(MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum)).Cast<MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum>().ToList();
            m_DummyEffekt.Preset = MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear;
            // The combo index is the preset value plus one.
            PresetComboBox.SelectedIndex = EqualizerPresetToComboIndex(m_DummyEffekt.Preset);
            m_IsAutoSet = false;
        }

        public override void Init()
        {
            // Stays set until the end of Init, so the slider and checkbox updates below do not
            // reach the base class as item changes.
            m_bBlockUpdate = true;
            notifyPropertyChanged("NormalizeVisibility");
            notifyPropertyChanged("VolumeVisibility");


            {
                for (int i = 0; i < idMaxValue; i++)
                {
					afDefault[i] = 0;    
					// Volume runs from -100 to 100 and defaults to 0, which VolumeToSlider maps to
					// a factor of 1.0.
					afMin[i]     = -100;
					afMax[i]     = 100;
                }

                for (int i = 0; i < idMaxValue; i++)
                {
                    afValue[i] = afDefault[i];
                }

                m_DummyEffekt.Preset = MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear;
            }

            m_IsAutoSet = true;

            List<string> slist = new List<string>();
            // Preset values -1 to 18 give 20 entries, so entry 0 is preset -1;
            // EqualizerPresetToComboIndex relies on this offset.
            for (int i = -1; i <= 18; i++)
                slist.Add(utils.EqualizerPresetToString((MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum)i));
            
            PresetComboBox.ItemsSource = slist;               // slist is a List<string>
            PresetComboBox.SelectedIndex = EqualizerPresetToComboIndex(MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear);
            // Attached after the first SelectedIndex is set, so that first selection does not run
            // the handler.
            PresetComboBox.SelectionChanged += new SelectionChangedEventHandler(PresetComboBox_SelectionChanged);

            // Reading the item may change m_DummyEffekt.Preset. m_IsAutoSet is cleared first, so
            // the handler can load that preset's bands into the sliders. The volume slider and the
            // normalize box are set after the read, so they show the item's values.
            InitEffectValuesFromItem();
            // Range is set before value, so a value from -100 to 100 is not coerced by an older
            // range.
            InitSlider(VolumeSlider, idVolume, "Volume");
            notifyPropertyChanged("NormalizeChecked");
            // Cleared before the selection below, so if the read changed the preset, the handler
            // runs and loads that preset's bands into the sliders. With the preset unchanged, the
            // index stays the same and no event fires.
            m_IsAutoSet = false;
            PresetComboBox.SelectedIndex = EqualizerPresetToComboIndex(m_DummyEffekt.Preset);

            notifyPropertyChanged("Presets");
            // From here on, user edits reach HandleItemChanged.
            m_bBlockUpdate = false;
        }

        private void createEqualizerControlGrid()
        {
            // Column i holds band i. The two methods below cast Children[i] back by this index, so
            // the grid must hold only these ten controls, in this order.
            for (int i = 0; i < 10; i++)
            {
                EqualizerControlGrid.ColumnDefinitions.Add(new ColumnDefinition());
                EqualizeControl control = new EqualizeControl(i);
                control.ValueSliderChanged += this.control_ValueSliderChanged;
                Grid.SetColumn(control, i);
                EqualizerControlGrid.Children.Add(control);
            }
        }

        void control_ValueSliderChanged()
        {
            // Passes true, so after a drag the combo shows whatever preset m_DummyEffekt reports
            // once the new bands are written.
            updateEqualizerBasedOnSliders(true);
        }

        private int EqualizerPresetToComboIndex(MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum Preset)
        {
            // For example, preset -1 gives index 0 and preset 3 gives index 4;
            // ComboIndexToEqualizerPreset undoes this.
            return (int)Preset + 1;
        }

        private MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum ComboIndexToEqualizerPreset(int nIndex)
        {
            return (MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum)(nIndex - 1);
        }

        private void updateEqualizerBasedOnSliders(bool resetPreset)
        {
            if (!m_IsAutoSet)
            {
                for (int i = 0; i < 10; i++)
                {
                    // Rounds to one decimal: a slider at 2.46 is stored as 2.5 dB.
                    double fValue = Math.Round(((EqualizeControl)(EqualizerControlGrid.Children[i])).Value, 1);
                    m_DummyEffekt.SetDB(i, fValue);
                }
                if (resetPreset)
                {
                    // The flag is set around the combo change so the selection handler does not
                    // load preset bands over the values just set.
                    m_IsAutoSet = true;
                    PresetComboBox.SelectedIndex = EqualizerPresetToComboIndex(m_DummyEffekt.Preset);
                    m_IsAutoSet = false;
                }
            }
        }

        private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!m_IsAutoSet)
            {
                // Set while the sliders are moved, so each slider's ValueSliderChanged event
                // returns early instead of writing a partly updated set of bands.
                m_IsAutoSet = true;
                MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum Preset = ComboIndexToEqualizerPreset(PresetComboBox.SelectedIndex);
                m_DummyEffekt.Preset = Preset;
                for (int i = 0; i < m_DummyEffekt.FilterCount; i++)
                {
                    double fValue = m_DummyEffekt.GetDB(i);
                    ((EqualizeControl)(EqualizerControlGrid.Children[i])).Value = fValue;
                }
                m_IsAutoSet = false;
                // Writes the rounded slider values back into m_DummyEffekt. Passing false leaves
                // the combo on the preset the user picked.
                updateEqualizerBasedOnSliders(false);
            }
        }

        double VolumeToSlider(double fValue)
        {
            // Maps a volume factor to slider units: 1.0 gives 0, 2.0 gives 100 and 0 gives -100.
            return fValue * 100 - 100;
        }

        double SliderToVolume(double fValue)
        {
            // Reverse of VolumeToSlider: 50 gives 1.5 and -100 gives 0.
            return (fValue + 100) / 100;
        }

        /// <summary>
        /// Removes the effects this control rebuilds (volume, normalize, equalizer), walking from
        /// the end so shifting indexes cannot skip one. Speed and fade effects, which other editors
        /// set, stay on the item.
        /// </summary>
        void CleanItemEffectData()
        {
            if (m_AudioItem != null)
            {
                for (int i = m_AudioItem.EffectCount - 1; i >= 0; i--)
                {
                    MovieStudio.Interop.ItemData.AudioEffect effect = m_AudioItem.GetEffect(i);
                    // Only volume-change and equalizer effects match this test; every other effect
                    // type stays on the item.
                    if (effect is MovieStudio.Interop.ItemData.AudioVolumeChangeEffect || effect is MovieStudio.Interop.ItemData.AudioEqualizerEffect)
                        m_AudioItem.RemoveEffect(i);
                }
            }
            if (m_VideoItem != null)
            {
                for (int i = m_VideoItem.AudioEffectCount - 1; i >= 0; i--)
                {
                    MovieStudio.Interop.ItemData.AudioEffect effect = m_VideoItem.GetAudioEffect(i);
                    if (effect is MovieStudio.Interop.ItemData.AudioVolumeChangeEffect || effect is MovieStudio.Interop.ItemData.AudioEqualizerEffect)
                        m_VideoItem.RemoveAudioEffect(i);
                }
            }
        }

        /// <summary>
        /// Rebuilds the item's volume, normalize and equalizer effects in this order, after any
        /// speed and fade effects. Volume is stored only when it differs from 0 by more than
        /// 0.00001, so a factor of 1.0 adds no effect. The equalizer is added only when the working Preset is not
        /// 0.
        /// </summary>
        void UpdateItemEffectData()
        {
            // Called first so repeated calls replace the volume and equalizer effects rather than
            // stacking copies.
            CleanItemEffectData();

            // Volume
            if (utils.IsDoubleNotEqual(afValue[idVolume], afDefault[idVolume], 0.00001))
            {
                MovieStudio.Interop.ItemData.AudioVolumeChangeEffect effekt = new MovieStudio.Interop.ItemData.AudioVolumeChangeEffect();
                // Converts slider units back to a factor: a slider at -50 stores 0.5.
                effekt.VolumeFactor = SliderToVolume(afValue[idVolume]);
                if (m_AudioItem != null)
                {
                    m_AudioItem.AddEffect(effekt);
                }
                if (m_VideoItem != null)
                {
                    m_VideoItem.AddAudioEffect(effekt);
                }
            }

            // Audio normalization Values
            if (NormalizeChecked)
            {
                MovieStudio.Interop.ItemData.AudioNormalizeEffect effekt = new MovieStudio.Interop.ItemData.AudioNormalizeEffect();
                // Takes the factor read in the constructor, or 1.0 if the item had no normalize
                // effect.
                effekt.VolumeFactor = m_fNormalizeFactor;
                if (m_AudioItem != null)
                {
                    m_AudioItem.AddEffect(effekt);
                }
                if (m_VideoItem != null)
                {
                    m_VideoItem.AddAudioEffect(effekt);
                }
            }

            // Equalizer if active
            if (m_DummyEffekt.Preset != MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear)
            {
                MovieStudio.Interop.ItemData.AudioEqualizerEffect effekt = new MovieStudio.Interop.ItemData.AudioEqualizerEffect();
                // Starts from the linear preset, then copies each of m_DummyEffekt's band values
                // in.
                effekt.Preset = MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear;
                for (int j = 0; j < m_DummyEffekt.FilterCount; j++)
                {
                    effekt.SetDB(j, m_DummyEffekt.GetDB(j));
                }
                if (m_AudioItem != null)
                {
                    m_AudioItem.AddEffect(effekt);
                }
                if (m_VideoItem != null)
                {
                    m_VideoItem.AddAudioEffect(effekt);
                }
            }
        }
    
        /// <summary>
        /// Normalize starts as off and turns on if any normalize effect exists. Volume is clamped
        /// to the slider range, so a factor of 3.0 gives 200 and is stored as 100. An Unknown
        /// preset copies the band values instead of setting a preset. At the end the item's volume,
        /// normalize and equalizer effects are cleared; UpdateItemEffectData adds them back from
        /// these values.
        /// </summary>
        void InitEffectValuesFromItem()
        {
            // scan item for effect data
   
            // configure default values
            afValue[idNormalize] = -1;

            if (m_AudioItem != null)
            {
                // Effects are read in order, so a later volume or equalizer effect overwrites
                // values taken from an earlier one.
                for (int i = 0; i < m_AudioItem.EffectCount; i++)
                {
                    MovieStudio.Interop.ItemData.AudioEffect effect = m_AudioItem.GetEffect(i);
                    if (effect as MovieStudio.Interop.ItemData.AudioNormalizeEffect != null)
                    {
                        afValue[idNormalize] = 1;
                    }
                    else if (effect as MovieStudio.Interop.ItemData.AudioVolumeChangeEffect != null)
                    {
                        MovieStudio.Interop.ItemData.AudioVolumeChangeEffect effekt = (MovieStudio.Interop.ItemData.AudioVolumeChangeEffect)effect;
                        afValue[idVolume] = Math.Max(afMin[idVolume], Math.Min(afMax[idVolume], VolumeToSlider(effekt.VolumeFactor)));
                    }
                    else if (effect as MovieStudio.Interop.ItemData.AudioEqualizerEffect != null)
                    {
                        MovieStudio.Interop.ItemData.AudioEqualizerEffect effekt = (MovieStudio.Interop.ItemData.AudioEqualizerEffect)effect;
                        MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum preset = effekt.Preset;
                        // Any preset other than preset_custom is stored as a preset; a custom one
                        // has its band values copied one by one into m_DummyEffekt.
                        if (preset != MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_custom)
                        {
                            m_DummyEffekt.Preset = preset;
                        }
                        else
                        {
                            for (int j = 0; j < effekt.FilterCount; j++)
                            {
                                m_DummyEffekt.SetDB(j, effekt.GetDB(j));
                            }
                        }
                    }
                }
            }

            if (m_VideoItem != null)
            {
                for (int i = 0; i < m_VideoItem.AudioEffectCount; i++)
                {
                    MovieStudio.Interop.ItemData.AudioEffect effect = m_VideoItem.GetAudioEffect(i);
                    if (effect as MovieStudio.Interop.ItemData.AudioNormalizeEffect != null)
                    {
                        afValue[idNormalize] = 1;
                    }
                    else if (effect as MovieStudio.Interop.ItemData.AudioVolumeChangeEffect != null)
                    {
                        MovieStudio.Interop.ItemData.AudioVolumeChangeEffect effekt = (MovieStudio.Interop.ItemData.AudioVolumeChangeEffect)effect;
                        afValue[idVolume] = Math.Max(afMin[idVolume], Math.Min(afMax[idVolume], VolumeToSlider(effekt.VolumeFactor)));
                    }
                    else if (effect as MovieStudio.Interop.ItemData.AudioEqualizerEffect != null)
                    {
                        MovieStudio.Interop.ItemData.AudioEqualizerEffect effekt = (MovieStudio.Interop.ItemData.AudioEqualizerEffect)effect;
                        MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum preset = effekt.Preset;
                        if (preset != MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_custom)
                        {
                            m_DummyEffekt.Preset = preset;
                        }
                        else
                        {
                            for (int j = 0; j < effekt.FilterCount; j++)
                            {
                                m_DummyEffekt.SetDB(j, effekt.GetDB(j));
                            }
                        }
                    }
                }
            }
            // Strips the effects just read so the working values are the only copy until
            // UpdateItemEffectData adds them back.
            CleanItemEffectData();
        }

        void InitSlider(System.Windows.Controls.Slider slider, int nEffectId, string sContent)
        {
            slider.Minimum = afMin[nEffectId];
            slider.Maximum = afMax[nEffectId];
            slider.SmallChange = 1;
            // Steps of 1 with snapping keep the slider on whole numbers.
            slider.LargeChange = 1;
            slider.TickFrequency = 1;
            slider.IsSnapToTickEnabled = true;

            slider.Value = afValue[nEffectId];
        }

        public override MovieStudio.Interop.ItemData.ItemData getModifiedItemData()
        {
            // Rebuilds the item's effects from the working values before the clone, so the
            // returned data carries the current edits.
            UpdateItemEffectData();
            return m_ItemData.Clone(false);
        }

        protected bool GetBoolValue(int nId)
        {
            // 1 reads as true, -1 as false; the 0 default left by the arrays would also read as
            // true.
            return afValue[nId] >= 0;
        }

        protected void HandleBoolItemChanged(int nId, bool bValue, string sInfo)
        {
            afValue[nId] = bValue ? 1 : -1;
            notifyPropertyChanged(sInfo);
            HandleItemChanged(false);
        }

        protected void HandleDoubleItemChanged(int nId, double fValue, string sInfo, System.Windows.Controls.Slider slider)
        {
            if (slider != null) 
            { 
                // Clamps to the slider range, so a value of 150 is stored as 100.
                fValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, fValue)); 
            }
            afValue[nId] = fValue;
            notifyPropertyChanged(sInfo);
            HandleItemChanged(false);
        }

        protected override void HandleItemChanged(bool bForceNewItemDatas)
        {
            if (m_bBlockUpdate)
            {
                return;
            }
            base.HandleItemChanged(bForceNewItemDatas);
        }

        public override void AddAllEmptyEffectsToItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            base.AddAllEmptyEffectsToItem(item);
        }

        public override void DoLiveUpdate(MovieStudio.Interop.VideoPreview.VideoPreview Preview)
        {
        }

        public double Volume
        {
            get { return afValue[idVolume]; }
            // Goes through HandleDoubleItemChanged, so the value is clamped to VolumeSlider's
            // range and, outside Init, reported as an item change.
            set { HandleDoubleItemChanged(idVolume, value, "Volume", VolumeSlider); }
        }
        public bool NormalizeChecked
        {
            get { return GetBoolValue(idNormalize); }
            set { HandleBoolItemChanged(idNormalize, value, "Normalize"); }
        }
        public System.Windows.Visibility NormalizeVisibility
        {
            get { return System.Windows.Visibility.Visible; }
        }
        public System.Windows.Visibility VolumeVisibility
        {
            get { return System.Windows.Visibility.Visible; }
        }
        private void VolumeResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Sets the default of 0, which is a factor of 1.0.
            this.Volume = afDefault[idVolume];
        }

        protected override void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // The base click runs first, then the item is normalized if the box is checked.
            base.Button_OK_Click(sender, e);

            if (NormalizeChecked)
            {
                MainWindow.Instance.m_mainWindowUserControl.NormalizeItem(this.m_ItemData);
            }
        }

        private void notifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
