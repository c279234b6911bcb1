/*
 * Editing control for the sharpen effect of a video item. The user works in slider units from 0 to
 * 100, kept in m_fValue, while the item's VideoSharpenEffect stores Sharpness as that value
 * divided by 100. Init loads any existing effect into m_fValue and removes it from the item. Edits
 * go through the Sharpen property to the base HandleItemChanged, and getModifiedItemData writes
 * the effect back before cloning the item. DoLiveUpdate sends the same scaled value to the preview
 * as a shader parameter, and m_bBlockUpdate keeps item change handling silent while Init runs.
 */
using MovieStudio.Interop.VideoPreview;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using Peru;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for VideoSharpenControl.xaml
    /// </summary>
 public partial class VideoSharpenControl : ItemEditControl, System.ComponentModel.INotifyPropertyChanged
  {
    private FilterEffectsProvider m_EffectsProvider;
    private VideoEffectItemData m_VideoEffectItem;

        /// <summary>
        /// While true, HandleItemChanged returns without reaching the base class.
        /// </summary>
        private bool m_bBlockUpdate;

        /// <summary>
        /// Default in slider units; a value within 0.00001 of it puts no effect on the item.
        /// </summary>
        private double m_fDefault;
        private double m_fMin, m_fMax;

        private double m_fValue;

        public VideoSharpenControl( ItemData item, ItemEditControlListener listener,FilterEffectsProvider EffectsProvider )
      : base( item, listener)
    {
            m_bBlockUpdate = false;
            m_EffectsProvider = EffectsProvider;

            m_VideoEffectItem = (VideoEffectItemData)m_ItemData;

      InitializeComponent();

      DataContext = this;
    }

    /// <summary>
    /// Order matters: range and default are set before the item is read so its value can be
    /// clamped, and the slider is set up last while updates are still blocked.
    /// </summary>
    public override void Init()
    {
            m_bBlockUpdate = true;
            notifyPropertyChanged("SharpenVisibility");

            m_fMin = 0.0;
            m_fMax = 100.0;

            m_fDefault = 0.0;
            m_fValue = 0.0;

            InitEffectValuesFromItem();

            InitSlider(SharpenSlider, "Sharpen");

            m_bBlockUpdate = false;
    }


        /// <summary>
        /// Effect Sharpness to slider units, e.g. 0.35 becomes 35.
        /// </summary>
        private double SharpnessToSlider(double fValue)
        {
            return fValue * 100;
        }

        /// <summary>
        /// Slider units to effect Sharpness, e.g. 35 becomes 0.35.
        /// </summary>
        private double SliderToSharpness(double fValue)
        {
            return fValue / 100;
        }

        private void CleanItemEffectData()
        {
            m_VideoEffectItem.RemoveEffect();
        }

        private double FlipToValue(bool bFlip)
        {
            return bFlip ? 1 : 0;
        }

        private double RotationToValue(double fValue)
        {
            return fValue / Math.PI * 180.0;
        }

        /// <summary>
        /// Degrees are wrapped into -180..180 and then turned into radians, e.g. 270 becomes -90
        /// and then -π/2.
        /// </summary>
        private double ValueToRotation(double fValue)
        {
            // invalid values from EXE/DLL 
            while (fValue > 180.0)
                fValue -= 360.0;

            while (fValue < -180.0)
                fValue += 360.0;

            return fValue / 180.0 * Math.PI;
        }

        private void UpdateItemEffectData()
        {
            // The effect is removed first, so a value back at the default leaves the item with no
            // sharpen effect.
            CleanItemEffectData();

            // Example: slider 35 differs from 0, so an effect with Sharpness 0.35 is set.
            if (utils.IsDoubleNotEqual(m_fValue, m_fDefault, 0.00001))
            {
                VideoSharpenEffect sharpnessFX = new VideoSharpenEffect();

                sharpnessFX.Sharpness = SliderToSharpness(m_fValue);

                m_VideoEffectItem.SetEffect(sharpnessFX);
            }
        }

        private void InitEffectValuesFromItem()
        {
            VideoEffect effect = m_VideoEffectItem.GetEffect();

            if (effect != null)
            {
                VideoSharpenEffect sharpnessFX = effect as VideoSharpenEffect;

                if (sharpnessFX != null)
                {
                    // Stored sharpness is turned into slider units and clamped to 0..100, e.g. 1.5
                    // becomes 150 and then 100. An effect of another type leaves m_fValue at 0.
                    m_fValue = Math.Max(m_fMin, Math.Min(m_fMax, SharpnessToSlider(sharpnessFX.Sharpness)));
                }
            }

            // The item is left with no effect after reading; UpdateItemEffectData adds one back
            // when needed.
            CleanItemEffectData();
        }

        /// <summary>
        /// Steps of 1 with snapping, so the slider yields only whole numbers within the range.
        /// </summary>
        private void InitSlider(Slider slider, string sContent)
        {
            slider.Minimum = m_fMin;
            slider.Maximum = m_fMax;

            slider.SmallChange = 1.0;
            slider.LargeChange = 1.0;
            slider.TickFrequency = 1.0;

            slider.IsSnapToTickEnabled = true;

            slider.Value = m_fValue;
        }

        public override ItemData getModifiedItemData()
        {
            // Pending edits are written into the item before the clone is taken.
            UpdateItemEffectData();

            return m_ItemData.Clone(false);
        }


        #region UI-Values and Handlers

        protected void HandleDoubleItemChanged(double fValue, string sInfo, Slider slider, bool bForceItemReload)
        {
            if (slider != null)
            {
                // Values are clamped to the slider's range, e.g. 150 becomes 100; with no slider
                // the value is stored as given.
                fValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, fValue));
            }

            m_fValue = fValue;

            notifyPropertyChanged(sInfo);

            HandleItemChanged(bForceItemReload);
        }

        protected override void HandleItemChanged(bool bForceNewItemDatas)
        {
            if (m_bBlockUpdate)
            {
                return;
            }

            base.HandleItemChanged(bForceNewItemDatas);
        }

        public override void AddAllEmptyEffectsToItem(ItemData item)
        {
            base.AddAllEmptyEffectsToItem(item);

            VideoEffectItemData videoItem = item as VideoEffectItemData;

            if (videoItem == null)
            {
                return;
            }

            videoItem.RemoveEffect();

            {
                VideoSharpenEffect sharpnessFX = new VideoSharpenEffect();

                // Unlike UpdateItemEffectData, this always adds an effect, with Sharpness at least
                // 0.001, so slider 0 still gives 0.001.
                sharpnessFX.Sharpness = Math.Max(0.001, SliderToSharpness(m_fValue));

                videoItem.SetEffect(sharpnessFX);
            }
        }

        public override void DoLiveUpdate(VideoPreview Preview)
        {
            // The command targets m_filterItemDataId from the base class, and fAmount carries the
            // value in 0..1 units.
            SetShaderParameterCommand cmd = new SetShaderParameterCommand(m_filterItemDataId);

            cmd.AddParameter("fAmount", SliderToSharpness(m_fValue));

            Preview.ProcessCommand(cmd);
        }


        #endregion

        #region UI-Properties

        public double Sharpen
        {
            get
            {
                return m_fValue;
            }
            set
            {
                HandleDoubleItemChanged(value, "Sharpen", SharpenSlider, false);
            }
        }

        /// <summary>
        /// Always visible.
        /// </summary>
        public Visibility SharpenVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        #endregion


        private void SharpenResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the Sharpen setter, so clamping, notification and item change handling
            // all run.
            Sharpen = m_fDefault;
        }

        protected override void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            base.Button_OK_Click(sender, e);
        }

        #region Change Notification

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void notifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        #endregion
    }
}
