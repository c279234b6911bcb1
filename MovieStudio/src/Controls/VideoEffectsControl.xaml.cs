/*
 * Edits the video effects of one video item through sliders and buttons, holding every effect as a
 * slider-scale number in arrays indexed by fixed ids. Init sets ranges and defaults, reads the
 * item's existing effects into the value array, then clears them from the item, and pushes the
 * values into the sliders while change handling is blocked. Bound properties and button handlers
 * change values and report edits through HandleItemChanged. getModifiedItemData rebuilds the
 * item's effect list from the values and returns a clone, and DoLiveUpdate sends the color and
 * sharpness values to a preview as shader parameters.
 */
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Interop.VideoPreview;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;
using Common.Logging;
using System.ComponentModel;
using System;
using Microsoft.Win32;

namespace MovieStudio.Controls
{
   /// <summary>
   /// Interaction logic for VideoEffectsControl.xaml
   /// </summary>
   public partial class VideoEffectsControl : ItemEditControl, INotifyPropertyChanged
   {
      private MovieStudio.Interop.ItemData.VideoItemData m_VideoItem = null;
      /// <summary>
      /// Set for the whole of Init, so any HandleItemChanged call made while values are being
      /// loaded returns early; see the override further down.
      /// </summary>
      private bool m_bBlockUpdate = false;

      #region indices for all available effect features 
      /// <summary>
      /// Slots in the afDefault, afMin, afMax and afValue arrays. idMaxValue is the array length,
      /// so every id must stay below it; slots not named here still get the generic range in Init.
      /// </summary>
      static private int idSharpen = 4;
      static private int idSpeed = 6;
      static private int idBrightness = 8;
      static private int idContrast = 9;
      static private int idGamma = 10;
      static private int idSaturation = 11;
      static private int idRotation = 12;
      static private int idFlipH = 13;
      static private int idFlipV = 14;
      static private int idMaxValue = 15;

      #endregion

      #region effect values
      /// <summary>
      /// All four arrays hold values on the slider scale, not the effect scale. The conversion
      /// functions map between the two, e.g. brightness slider 25 is effect value 0.25.
      /// </summary>
      private double[] afDefault = new double[idMaxValue];
      private double[] afMin = new double[idMaxValue];
      private double[] afMax = new double[idMaxValue];
      private double[] afValue = new double[idMaxValue];
      #endregion

      #region UI Property Notifier
      /// <summary>
      /// Raised by notifyPropertyChanged; since the control is its own DataContext, bindings to its
      /// properties listen here.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;
      #endregion

      #region constructor
      public VideoEffectsControl(MovieStudio.Interop.ItemData.ItemData item, ItemEditControlListener listener) : base(item, listener)
      {
         // Direct cast, so constructing this control with an item that is not video item data
         // throws.
         m_VideoItem = (MovieStudio.Interop.ItemData.VideoItemData)m_ItemData;

         InitializeComponent();
         // Bindings in the XAML resolve against this control's own properties.
         this.DataContext = this;
      }
      #endregion

      #region <ItemEditControl>
      public override void Init()
      {
         m_bBlockUpdate = true;
         notifyPropertyChanged("BrightnessVisibility");
         notifyPropertyChanged("ContrastVisibility");
         notifyPropertyChanged("GammaVisibility");
         notifyPropertyChanged("SaturationVisibility");
         notifyPropertyChanged("SharpenVisibility");
         notifyPropertyChanged("SpeedVisibility");
         notifyPropertyChanged("RotationVisibility");
         notifyPropertyChanged("FlipVisibility");


         // Generic range -100..100 with default 0 covers brightness, contrast, gamma and
         // saturation; speed, sharpen, rotation and flips are overridden below.
         for (int i = 0; i < idMaxValue; i++)
         {
            afDefault[i] = 0.0;   // default value
            afMin[i] = -100.0;    // min
            afMax[i] = +100.0;    // max
         }
         // Speed is a percentage where 100 is normal speed, so 50..200 maps to factors 0.5..2.0
         // through SliderToSpeed.
         afMin[idSpeed] = 50.0;
         afMax[idSpeed] = 200.0;
         afDefault[idSpeed] = 100.0;
         afMin[idSharpen] = 0.0;
         afMax[idSharpen] = 100.0;
         afDefault[idSharpen] = 0.0;
         // Rotation and flips have no slider here; their values change only through the rotate and
         // flip buttons.
         afMin[idRotation] = 0.0;
         afMax[idRotation] = 0.0;
         afDefault[idRotation] = 0.0;
         afMin[idFlipH] = 0.0;
         afMax[idFlipH] = 0.0;
         afDefault[idFlipV] = 0.0;
         afMin[idFlipV] = 0.0;
         afMax[idFlipV] = 0.0;
         afDefault[idFlipH] = 0.0;

         // Starting from the defaults makes any effect absent from the item read as unchanged.
         for (int i = 0; i < idMaxValue; i++)
         {
            afValue[i] = afDefault[i];
         }


         // Must run after the defaults are set and before InitSlider, which copies afValue into
         // each slider.
         InitEffectValuesFromItem();
         InitSlider(BrightnessSlider, idBrightness, "Brightness");
         InitSlider(ContrastSlider, idContrast, "Contrast");
         InitSlider(GammaSlider, idGamma, "Gamma");
         InitSlider(SharpenSlider, idSharpen, "Sharpen");
         InitSlider(SpeedSlider, idSpeed, "Speed");
         InitSlider(SaturationSlider, idSaturation, "Saturation");
         m_bBlockUpdate = false;
      }
      #endregion

      #region conversion functions
      /// <summary>
      /// Brightness, contrast and saturation are stored on the effect as fractions: 0.25 becomes
      /// slider 25, and slider -100..100 maps to -1..1.
      /// </summary>
      private double BCSToSlider(double fValue)
      {
         return fValue * 100.0;
      }

      private double SliderToBCS(double fValue)
      {
         return fValue / 100.0;
      }

      /// <summary>
      /// Gamma uses two scales: negative values are multiplied by 100 and positive ones by 50, so
      /// effect gamma -0.5 gives slider -50 while 2.0 gives slider 100, the top of the range.
      /// </summary>
      private double GammaToSlider(double fValue)
      {
         if (fValue <= 0)
            return fValue * 100.0;
         return fValue * 50.0;
      }

      /// <summary>
      /// Inverse of GammaToSlider: slider -50 gives -0.5, slider 100 gives 2.0, and 0 stays 0.
      /// </summary>
      private double SliderToGamma(double fValue)
      {
         if (fValue <= 0)
            return fValue / 100.0;
         return fValue / 50.0;
      }

      /// <summary>
      /// Sharpness 0..1 on the effect maps to slider 0..100.
      /// </summary>
      private double SharpnessToSlider(double fValue)
      {
         return fValue * 100.0;
      }

      private double SliderToSharpness(double fValue)
      {
         return fValue / 100.0;
      }

      /// <summary>
      /// Speed factor 1.5 becomes slider 150.
      /// </summary>
      private double SpeedToSlider(double fValue)
      {
         return fValue * 100.0;
      }

      private double SliderToSpeed(double fValue)
      {
         return fValue / 100.0;
      }

      /// <summary>
      /// Removes index 0 until the list is empty. Does nothing if there are no effects. The audio
      /// speed effects that go with the video speed are removed too, so each rebuild adds one
      /// again rather than one more.
      /// </summary>
      private void CleanItemEffectData()
      {
         while (m_VideoItem.EffectCount > 0)
            m_VideoItem.RemoveEffect(0);

         // Walks backwards so removing an entry does not shift indices still to be visited; audio
         // effects of other types are kept.
         for (int i = m_VideoItem.AudioEffectCount - 1; i >= 0; i--)
            if (m_VideoItem.GetAudioEffect(i) is MovieStudio.Interop.ItemData.AudioSpeedEffect)
               m_VideoItem.RemoveAudioEffect(i);
      }

      /// <summary>
      /// Stored as 1.0 or 0.0 so HandleFlipItemChanged can toggle it with 1 minus the value.
      /// </summary>
      private double FlipToValue(bool bFlip)
      {
         return (bFlip ? 1 : 0);
      }

      /// <summary>
      /// Radians to degrees, so π/2 becomes 90.
      /// </summary>
      private double RotationToValue(double fValue)
      {
         return (fValue / Math.PI) * 180.0;
      }

      /// <summary>
      /// Folds degrees into -180..180 before converting, since the rotate buttons add ±90 without
      /// limit: 270 becomes -90, then -π/2.
      /// </summary>
      private double ValueToRotation(double fValue)
      {
         while (fValue > 180)
            fValue -= 360;
         while (fValue < -180)
            fValue += 360;
         return (fValue / 180.0) * Math.PI;
      }

      /// <summary>
      /// Rebuilds the item's effect list from afValue, adding an effect only where a value differs
      /// from its default. Clearing first keeps repeated calls from stacking duplicate effects.
      /// </summary>
      private void UpdateItemEffectData()
      {
         CleanItemEffectData();

         // A rotation of 360 degrees counts as changed here even though ValueToRotation turns it
         // into 0 radians.
         bool bRotate = utils.IsDoubleNotEqual(afValue[idRotation], afDefault[idRotation]);
         bool bFlipH = utils.IsDoubleNotEqual(afValue[idFlipH], afDefault[idFlipH]);
         bool bFlipV = utils.IsDoubleNotEqual(afValue[idFlipV], afDefault[idFlipV]);
         if (bRotate || bFlipH || bFlipV)
         {
            // One combined effect carries the rotation and both flips; parts that did not change
            // are left as the new effect has them.
            MovieStudio.Interop.ItemData.VideoRotateFlipEffect effect = new MovieStudio.Interop.ItemData.VideoRotateFlipEffect();
            if (bRotate)
            {
               effect.RotationRadians = ValueToRotation(afValue[idRotation]);
            }

            if (bFlipH)
            {
               effect.IsFlipHorizontal = true;
            }

            if (bFlipV)
            {
               effect.IsFlipVertical = true;
            }

            m_VideoItem.AddEffect(effect);
         }

         bool bColorCorrection = utils.IsDoubleNotEqual(afValue[idBrightness], afDefault[idBrightness]) ||
            utils.IsDoubleNotEqual(afValue[idContrast], afDefault[idContrast]) ||
            utils.IsDoubleNotEqual(afValue[idSaturation], afDefault[idSaturation]) ||
            utils.IsDoubleNotEqual(afValue[idGamma], afDefault[idGamma]);

         bool bSharpen = utils.IsDoubleNotEqual(afValue[idSharpen], afDefault[idSharpen]);

         // Color correction and sharpen are added as a pair: if only sharpness changed, the color
         // correction effect is still added with none of its properties set, and the sharpen
         // effect is likewise added when only color changed.
         if (bColorCorrection || bSharpen)
         {
            MovieStudio.Interop.ItemData.VideoColorCorrectionEffect effect = new MovieStudio.Interop.ItemData.VideoColorCorrectionEffect();
            if (bColorCorrection)
            {
               effect.Brightness = SliderToBCS(afValue[idBrightness]);
               effect.Contrast = SliderToBCS(afValue[idContrast]);
               effect.Saturation = SliderToBCS(afValue[idSaturation]);
               effect.Gamma = SliderToGamma(afValue[idGamma]);
            }
            m_VideoItem.AddEffect(effect);

            MovieStudio.Interop.ItemData.VideoSharpenEffect effect2 = new MovieStudio.Interop.ItemData.VideoSharpenEffect();
            if (bSharpen)
            {
               effect2.Sharpness = SliderToSharpness(afValue[idSharpen]);
            }
            m_VideoItem.AddEffect(effect2);
         }

         // Speed changes both streams: a video speed effect and an audio speed effect with the
         // same factor, e.g. slider 150 gives 1.5 on each.
         bool bSpeed = utils.IsDoubleNotEqual(afValue[idSpeed], afDefault[idSpeed]);

         if (bSpeed)
         {
            MovieStudio.Interop.ItemData.VideoSpeedEffect effect = new MovieStudio.Interop.ItemData.VideoSpeedEffect();
            effect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
            m_VideoItem.AddEffect(effect);

            MovieStudio.Interop.ItemData.AudioSpeedEffect audioEffect = new MovieStudio.Interop.ItemData.AudioSpeedEffect();
            audioEffect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
            m_VideoItem.AddAudioEffect(audioEffect);
         }
      }


      /// <summary>
      /// Reads each known effect type from the item into afValue, clamped to its slider range
      /// except rotation and flips, which are copied as they are. If a type appears more than once,
      /// the last one wins; effects of other types are skipped here and removed by the final clean.
      /// </summary>
      private void InitEffectValuesFromItem()
      {
         for (int i = 0; i < m_VideoItem.EffectCount; i++)
         {
            MovieStudio.Interop.ItemData.VideoEffect effect = m_VideoItem.GetEffect(i);

            VideoColorCorrectionEffect colorEffect = effect as VideoColorCorrectionEffect;
            if (colorEffect != null)
            {
               // Clamping keeps values inside the slider range: an effect brightness of 1.5 reads
               // as 150 and is stored as 100.
               afValue[idBrightness] = Math.Max(afMin[idBrightness], Math.Min(afMax[idBrightness], BCSToSlider(colorEffect.Brightness)));
               afValue[idContrast] = Math.Max(afMin[idContrast], Math.Min(afMax[idContrast], BCSToSlider(colorEffect.Contrast)));
               afValue[idSaturation] = Math.Max(afMin[idSaturation], Math.Min(afMax[idSaturation], BCSToSlider(colorEffect.Saturation)));
               afValue[idGamma] = Math.Max(afMin[idGamma], Math.Min(afMax[idGamma], GammaToSlider(colorEffect.Gamma)));
            }
            else
            {
               Interop.ItemData.VideoSharpenEffect sharpenEffect = effect as Interop.ItemData.VideoSharpenEffect;
               if (sharpenEffect != null)
               {
                  afValue[idSharpen] = Math.Max(afMin[idSharpen], Math.Min(afMax[idSharpen], SharpnessToSlider(sharpenEffect.Sharpness)));
               }
               else
               {
                  MovieStudio.Interop.ItemData.VideoRotateFlipEffect rotateflipEffect = effect as MovieStudio.Interop.ItemData.VideoRotateFlipEffect;
                  if (rotateflipEffect != null)
                  {
                     afValue[idRotation] = RotationToValue(rotateflipEffect.RotationRadians);
                     afValue[idFlipH] = FlipToValue(rotateflipEffect.IsFlipHorizontal);
                     afValue[idFlipV] = FlipToValue(rotateflipEffect.IsFlipVertical);
                  }
                  else
                  {
                     MovieStudio.Interop.ItemData.VideoSpeedEffect speedEffect = effect as MovieStudio.Interop.ItemData.VideoSpeedEffect;
                     if (speedEffect != null)
                     {
                        afValue[idSpeed] = Math.Max(afMin[idSpeed], Math.Min(afMax[idSpeed], SpeedToSlider(speedEffect.SpeedFactor)));
                     }
                  }
               }
            }
         }
         // Leaves the item with no video effects and no audio speed effects; they are recreated
         // from afValue by UpdateItemEffectData or AddAllEmptyEffectsToItem.
         CleanItemEffectData();
      }

      private void InitSlider(Slider slider, int nEffectId, string sContent)
      {
         // Range is set before Value so WPF does not coerce the value into the slider's previous
         // range.
         slider.Minimum = afMin[nEffectId];
         slider.Maximum = afMax[nEffectId];
         // Step and tick of 1 with snapping restrict the slider to whole numbers.
         slider.SmallChange = 1.0;
         slider.LargeChange = 1.0;
         slider.TickFrequency = 1.0;
         slider.IsSnapToTickEnabled = true;
         slider.Value = afValue[nEffectId];


      }
      #endregion

      #region Commands

      #region Commands

      public override MovieStudio.Interop.ItemData.ItemData getModifiedItemData()
      {
         // Writes the current values into the item before cloning, so the returned copy carries
         // them.
         UpdateItemEffectData();
         return m_ItemData.Clone(false);
      }


      #endregion

      /// <summary>
      /// Returns true for zero and any positive value and false only for negative ones; NaN also
      /// gives true because the comparison is negated.
      /// </summary>
      protected bool GetBoolValue(int nId)
      {
         if (!(afValue[nId] < 0.0))
            return true;
         return false;
      }

      /// <summary>
      /// Toggles a 0/1 flip flag and forces the item to be rebuilt.
      /// </summary>
      protected void HandleFlipItemChanged(int nId)
      {
         afValue[nId] = 1.0 - afValue[nId];
         HandleItemChanged(true);
      }

      /// <summary>
      /// Adds the delta in degrees without wrapping; ValueToRotation folds the total into -180..180
      /// when effects are built.
      /// </summary>
      protected void HandleRotationItemChanged(int nId, double fDelta)
      {
         afValue[nId] += fDelta;
         HandleItemChanged(true);
      }

      /// <summary>
      /// When a slider is given the value is clamped to its range, so a value outside it is stored
      /// clipped; bindings are then notified and the edit is reported, with the last flag passed
      /// straight to HandleItemChanged.
      /// </summary>
      protected void HandleDoubleItemChanged(int nId, double fValue, string sInfo, Slider slider, bool bForceItemReload)
      {
         if (slider != null)
            fValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, fValue));
         afValue[nId] = fValue;
         notifyPropertyChanged(sInfo);
         HandleItemChanged(bForceItemReload);
      }

      #endregion 

      protected override void HandleItemChanged(bool bForceNewItemDatas)
      {
         // Swallows change reports while Init is loading values.
         if (m_bBlockUpdate)
            return;

         base.HandleItemChanged(bForceNewItemDatas);
      }

      /// <summary>
      /// Fills another item with a full effect set from the current values after removing its video
      /// effects. Color correction and sharpen are always added, speed and rotate-flip only when
      /// changed; if the item is not video item data, only the base call runs.
      /// </summary>
      public override void AddAllEmptyEffectsToItem(ItemData item)
      {
         base.AddAllEmptyEffectsToItem(item);
         MovieStudio.Interop.ItemData.VideoItemData videoItem = item as MovieStudio.Interop.ItemData.VideoItemData;
         if (videoItem == null)
            return;

         while (videoItem.EffectCount > 0)
            videoItem.RemoveEffect(0);

         MovieStudio.Interop.ItemData.VideoColorCorrectionEffect effect = new MovieStudio.Interop.ItemData.VideoColorCorrectionEffect();
         effect.Saturation = SliderToBCS(afValue[idSaturation]);
         effect.Contrast = SliderToBCS(afValue[idContrast]);
         // Brightness and sharpness are floored at 0.001, so their default of 0 is stored as
         // 0.001; saturation, contrast and gamma may stay 0.
         effect.Brightness = Math.Max(0.001, SliderToBCS(afValue[idBrightness]));
         effect.Gamma = SliderToGamma(afValue[idGamma]);
         videoItem.AddEffect(effect);


         MovieStudio.Interop.ItemData.VideoSharpenEffect effect2 = new MovieStudio.Interop.ItemData.VideoSharpenEffect();
         effect2.Sharpness = Math.Max(0.001, SliderToSharpness(afValue[idSharpen]));
         videoItem.AddEffect(effect2);

         if (utils.IsDoubleNotEqual(afValue[idSpeed], afDefault[idSpeed]))
         {
            MovieStudio.Interop.ItemData.VideoSpeedEffect speedEffect = new MovieStudio.Interop.ItemData.VideoSpeedEffect();
            speedEffect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
            videoItem.AddEffect(speedEffect);

            MovieStudio.Interop.ItemData.AudioSpeedEffect audioSpeedEffect = new MovieStudio.Interop.ItemData.AudioSpeedEffect();
            audioSpeedEffect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
            videoItem.AddAudioEffect(audioSpeedEffect);
         }

         bool bRotate = utils.IsDoubleNotEqual(afValue[idRotation], afDefault[idRotation]);
         bool bFlipH = utils.IsDoubleNotEqual(afValue[idFlipH], afDefault[idFlipH]);
         bool bFlipV = utils.IsDoubleNotEqual(afValue[idFlipV], afDefault[idFlipV]);
         if (bRotate || bFlipH || bFlipV)
         {
            MovieStudio.Interop.ItemData.VideoRotateFlipEffect flipeffect = new MovieStudio.Interop.ItemData.VideoRotateFlipEffect();
            if (bRotate)
            {
               flipeffect.RotationRadians = ValueToRotation(afValue[idRotation]);
            }

            if (bFlipH)
            {
               flipeffect.IsFlipHorizontal = true;
            }

            if (bFlipV)
            {
               flipeffect.IsFlipVertical = true;
            }

            videoItem.AddEffect(flipeffect);
         }
      }

      /// <summary>
      /// Sends only the color and sharpness values, converted to the effect scale, as named shader
      /// parameters; speed, rotation and flips are not part of this live update.
      /// </summary>
      public override void DoLiveUpdate(VideoPreview Preview)
      {
         SetShaderParameterCommand command = new SetShaderParameterCommand(m_filterItemDataId);
         command.AddParameter("fAmount", SliderToSharpness(afValue[idSharpen]));
         command.AddParameter("fSaturation", SliderToBCS(afValue[idSaturation]));
         command.AddParameter("fContrast", SliderToBCS(afValue[idContrast]));
         command.AddParameter("fBrightness", SliderToBCS(afValue[idBrightness]));
         command.AddParameter("fGamma", SliderToGamma(afValue[idGamma]));
         Preview.ProcessCommand(command);
      }

      #region UI Binding
      /// <summary>
      /// Bound slider property: the getter returns the raw slider-scale value and the setter goes
      /// through HandleDoubleItemChanged, which clamps, notifies and reports.
      /// </summary>
      public double Brightness
      {
         get
         {
            return afValue[idBrightness];
         }
         set
         {
            HandleDoubleItemChanged(idBrightness, value, "Brightness", BrightnessSlider, false);
         }
      }

      public double Contrast
      {
         get
         {
            return afValue[idContrast];
         }
         set
         {
            HandleDoubleItemChanged(idContrast, value, "Contrast", ContrastSlider, false);
         }
      }

      public double Gamma
      {
         get
         {
            return afValue[idGamma];
         }
         set
         {
            HandleDoubleItemChanged(idGamma, value, "Gamma", GammaSlider, false);
         }
      }

      public double Saturation
      {
         get
         {
            return afValue[idSaturation];
         }
         set
         {
            HandleDoubleItemChanged(idSaturation, value, "Saturation", SaturationSlider, false);
         }
      }

      public double Sharpen
      {
         get
         {
            return afValue[idSharpen];
         }
         set
         {
            // Sharpen and Speed pass true to force an item reload, while the four color properties
            // pass false; of these two, only sharpness is also sent by DoLiveUpdate.
            HandleDoubleItemChanged(idSharpen, value, "Sharpen", SharpenSlider, true);
         }
      }

      public double Speed
      {
         get
         {
            return afValue[idSpeed];
         }
         set
         {
            HandleDoubleItemChanged(idSpeed, value, "Speed", SpeedSlider, true);
         }
      }


      /// <summary>
      /// Every visibility property returns a constant Visible; Init raises change notifications for
      /// them all the same.
      /// </summary>
      public Visibility BrightnessVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility ContrastVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility GammaVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility SaturationVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility SharpenVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility SpeedVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }


      public Visibility RotationVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

      public Visibility FlipVisibility
      {
         get
         {
            return Visibility.Visible;
         }
      }

     


      #endregion

      #region Event Handler

      private void ButttonHorzFlip_Click(object sender, RoutedEventArgs e)
      {
         HandleFlipItemChanged(idFlipH);
      }

      private void ButttonVertFlip_Click(object sender, RoutedEventArgs e)
      {
         HandleFlipItemChanged(idFlipV);
      }

      private void ButtonRight_Click(object sender, RoutedEventArgs e)
      {
         // The right button subtracts 90 degrees and the left one adds 90.
         HandleRotationItemChanged(idRotation, -90.0);
      }

      private void ButtonLeft_Click(object sender, RoutedEventArgs e)
      {
         HandleRotationItemChanged(idRotation, +90.0);
      }

      private void BrightnessResetButton_Click(object sender, RoutedEventArgs e)
      {
         // Reset buttons assign the default through the property, so the value is clamped,
         // announced and reported just like a slider edit.
         Brightness = afDefault[idBrightness];
      }

      private void ContrastResetButton_Click(object sender, RoutedEventArgs e)
      {
         Contrast = afDefault[idContrast];
      }

      private void GammaResetButton_Click(object sender, RoutedEventArgs e)
      {
         Gamma = afDefault[idGamma];
      }

      private void SaturationResetButton_Click(object sender, RoutedEventArgs e)
      {
         Saturation = afDefault[idSaturation];
      }

      private void SharpenResetButton_Click(object sender, RoutedEventArgs e)
      {
         Sharpen = afDefault[idSharpen];
      }

      private void SpeedResetButton_Click(object sender, RoutedEventArgs e)
      {
         Speed = afDefault[idSpeed];
      }

      protected override void Button_OK_Click(object sender, RoutedEventArgs e)
      {
         base.Button_OK_Click(sender, e);
      }

      #endregion

      #region Generic property notifier
      private void notifyPropertyChanged(String info)
      {
         // Raises the event only when there is a subscriber.
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
      }
      #endregion
   }
}
