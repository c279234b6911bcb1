/*
 * Colour-correction editor for a video effect item, with sliders for brightness, contrast, gamma
 * and saturation. Each slider is backed by a slot in afValue, held in slider units. Init reads any
 * existing VideoColorCorrectionEffect into those slots, removes it from the item, and sets up the
 * sliders while updates are blocked. Property setters clamp and store values and report the change
 * to the base class. getModifiedItemData rebuilds the effect from the slots, and DoLiveUpdate
 * sends the same values to the preview as shader parameters.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;

using Peru;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.VideoPreview;

namespace MovieStudio.Controls
{
	/// <summary>
	/// ColorCorrection-Panel
	/// </summary>
	public partial class VideoColorCorrectionControl : ItemEditControl, INotifyPropertyChanged
	{
		#region public_methods

		public VideoColorCorrectionControl(ItemData item, ItemEditControlListener listener, FilterEffectsProvider EffectsProvider)
			: base(item, listener)
		{
			m_bBlockUpdate = false;
			m_VideoEffectItemData = (VideoEffectItemData)m_ItemData;

			InitializeComponent();
			this.DataContext = this;
		}

		public override void	Init()
		{
			// Blocks HandleItemChanged until the end of Init, so filling values and sliders here
			// is not reported to the base as an edit.
			m_bBlockUpdate = true;

			notifyPropertyChanged("BrightnessVisibility");
			notifyPropertyChanged("ContrastVisibility");
			notifyPropertyChanged("GammaVisibility");
			notifyPropertyChanged("SaturationVisibility");
			notifyPropertyChanged("SharpenVisibility");

			// default values
			for (int i = 0; i < idMaxValue; i++)
			{
				// Every slot defaults to 0 within -100..100, so a fresh control stands for no
				// correction.
				afDefault[i] = 0.0;
				afMin[i] = -100.0;
				afMax[i] = 100.0;
			}

			for (int i = 0; i < idMaxValue; i++)
			{
				afValue[i] = afDefault[i];
			}

			InitEffectValuesFromItem();

			InitSlider(BrightnessSlider, idBrightness, "Brightness");
			InitSlider(ContrastSlider, idContrast, "Contrast");
			InitSlider(GammaSlider, idGamma, "Gamma");
			InitSlider(SaturationSlider, idSaturation, "Saturation");

			m_bBlockUpdate = false;
		}

		private double BCSToSlider(double fValue) // -1..1 -> -100..100
		{
			// Brightness, contrast and saturation map linearly: 0.25 in the effect is 25 on the
			// slider, and back.
			return fValue * 100;
		}

		private double SliderToBCS(double fValue) // -100..100 -> -1..1
		{
			return fValue / 100;
		}

		private double GammaToSlider(double fValue) // 0..? -> -100..?
		{
			// Gamma uses two slopes: negatives scale by 100 and positives by 50, so effect gamma
			// 1.0 is slider 50 and -0.5 is -50. SliderToGamma inverts this, and the slider range
			// of -100..100 maps to an effect range of -1..2.
			if (fValue <= 0)
			{
				return fValue*100;
			}
			return fValue*50;
		}

		private double SliderToGamma(double fValue) // -100..? -> 0..?
		{
			if (fValue <= 0)
			{
				return fValue/100;
			}
			return fValue/50;
		}


		private void CleanItemEffectData()
		{
			m_VideoEffectItemData.RemoveEffect();
		}

		private void UpdateItemEffectData()
		{
			CleanItemEffectData();

			// Compares with a 1e-05 tolerance. If every value is still at its default, the item is
			// left with no effect, since the old one was already removed above.
			bool bChange
				=	utils.IsDoubleNotEqual(afValue[idBrightness],  afDefault[idBrightness], 1e-05)
				||	utils.IsDoubleNotEqual(afValue[idContrast],    afDefault[idContrast], 1e-05)
				||	utils.IsDoubleNotEqual(afValue[idSaturation],  afDefault[idSaturation], 1e-05)
				||	utils.IsDoubleNotEqual(afValue[idGamma],  	   afDefault[idGamma], 1e-05);

			if (!bChange)
			{
				return;
			}

			{
				VideoColorCorrectionEffect effect = new VideoColorCorrectionEffect();

				// Set values, if changed or necessary
				if (bChange)
				{
					effect.Brightness = SliderToBCS(afValue[idBrightness]);
					effect.Contrast   = SliderToBCS(afValue[idContrast]);
					effect.Saturation = SliderToBCS(afValue[idSaturation]);
					effect.Gamma      = SliderToGamma(afValue[idGamma]);
				}
				m_VideoEffectItemData.SetEffect(effect);
			}
		}

		private void InitEffectValuesFromItem()
		{
			// Item values are converted to slider units and clamped to the slider range;
			// brightness 1.5 becomes 150 and is stored as 100.
			VideoEffect effect = m_VideoEffectItemData.GetEffect();
			if (effect != null)
			{
				var vcEffect = effect as VideoColorCorrectionEffect;
				if (vcEffect != null)
				{
					afValue[idBrightness] = Math.Max(afMin[idBrightness], Math.Min(afMax[idBrightness], BCSToSlider(vcEffect.Brightness)));
					afValue[idContrast]   = Math.Max(afMin[idContrast],   Math.Min(afMax[idContrast],   BCSToSlider(vcEffect.Contrast)));
					afValue[idSaturation] = Math.Max(afMin[idSaturation], Math.Min(afMax[idSaturation], BCSToSlider(vcEffect.Saturation)));
					afValue[idGamma] = Math.Max(afMin[idGamma], Math.Min(afMax[idGamma], GammaToSlider(vcEffect.Gamma)));
				}
			}
			// The effect is removed from the item after reading and is only put back when
			// UpdateItemEffectData runs from getModifiedItemData.
			CleanItemEffectData();
		}

		#endregion

		#region private_methods

		private void InitSlider(Slider slider, int nEffectId, string sContent)
		{
			slider.Minimum = afMin[nEffectId];
			slider.Maximum = afMax[nEffectId];

			// Steps and ticks of 1 with snapping keep slider values to whole numbers.
			slider.SmallChange = 1;
			slider.LargeChange = 1;
			slider.TickFrequency = 1;
			slider.IsSnapToTickEnabled = true;

			slider.Value = afValue[nEffectId];
		}

		#endregion

		#region implementation_ItemEditControl
		public override ItemData getModifiedItemData()
		{
			// Writes the current values into the edited item first, so the returned clone carries
			// the rebuilt effect, or none if all values are defaults.
			UpdateItemEffectData();
			return m_ItemData.Clone(false);
		}

		#endregion

		#region Properties

		public double Brightness
		{
			get { return afValue[idBrightness]; }
			set
			{
				HandleDoubleItemChanged(idBrightness, value, "Brightness", BrightnessSlider);
			}
		}

		public double Contrast
		{
			get { return afValue[idContrast]; }
			set
			{
				HandleDoubleItemChanged(idContrast, value, "Contrast", ContrastSlider);
			}
		}

		public double Gamma
		{
			get { return afValue[idGamma]; }
			set
			{
				HandleDoubleItemChanged(idGamma, value, "Gamma", GammaSlider);
			}
		}

		public double Saturation
		{
			get { return afValue[idSaturation]; }
			set
			{
				HandleDoubleItemChanged(idSaturation, value, "Saturation", SaturationSlider);
			}
		}


		public System.Windows.Visibility BrightnessVisibility { get { return System.Windows.Visibility.Visible; } }
		public System.Windows.Visibility ContrastVisibility { get { return System.Windows.Visibility.Visible; } }
		public System.Windows.Visibility GammaVisibility { get { return System.Windows.Visibility.Visible; } }
		public System.Windows.Visibility SaturationVisibility { get { return System.Windows.Visibility.Visible; } }

		#endregion

		#region implementation_INotifyPropertyChanged
		public event PropertyChangedEventHandler	PropertyChanged;
		#endregion

		// Reset button handler
		private void BrightnessResetButton_Click(object sender, RoutedEventArgs e) { Brightness = afDefault[idBrightness]; }
		private void ContrastResetButton_Click(object sender, RoutedEventArgs e) { Contrast = afDefault[idContrast]; }
		private void GammaResetButton_Click(object sender, RoutedEventArgs e) { Gamma = afDefault[idGamma]; }
		private void SaturationResetButton_Click(object sender, RoutedEventArgs e) { Saturation = afDefault[idSaturation]; }
		
		// OK-Cancel handler
		protected override void Button_OK_Click(object sender, RoutedEventArgs e)
		{
			base.Button_OK_Click(sender, e);
		}

		#region private
		private void notifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		protected void HandleDoubleItemChanged(int nId, double fValue, string sInfo, Slider slider)
		{
			if (slider != null)
			{
				// Clamps to the slider's range before storing, so setting Brightness to 150 stores
				// 100; without a slider the value is stored as given.
				fValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, fValue));
			}
			afValue[nId] = fValue;
			notifyPropertyChanged(sInfo);
			HandleItemChanged();
		}

		protected override void HandleItemChanged(bool bForceNewItemDatas = false)
		{
			// While Init runs, changes stop here and never reach the base class.
			if (m_bBlockUpdate)
			{
				return;
			}
			base.HandleItemChanged(bForceNewItemDatas);
		}

		public override void AddAllEmptyEffectsToItem(ItemData item)
		{
			base.AddAllEmptyEffectsToItem(item);
			var ieditem = item as VideoEffectItemData;
			if (ieditem == null)
				return;

			ieditem.RemoveEffect();

			VideoColorCorrectionEffect effect = new VideoColorCorrectionEffect();
			effect.Saturation = SliderToBCS(afValue[idSaturation]);
			effect.Contrast = SliderToBCS(afValue[idContrast]);
			// Unlike UpdateItemEffectData, this path floors brightness at 0.001 and always adds an
			// effect, even when all values are defaults.
			effect.Brightness = Math.Max(0.001, SliderToBCS(afValue[idBrightness]));
			effect.Gamma = SliderToGamma(afValue[idGamma]);
			ieditem.SetEffect(effect);
		}

		public override void DoLiveUpdate(VideoPreview Preview)
		{
			// Shader parameters use effect units, so slider values go through the same conversions
			// as the stored effect.
			SetShaderParameterCommand cmd = new SetShaderParameterCommand(m_filterItemDataId);
			cmd.AddParameter("fSaturation", SliderToBCS(afValue[idSaturation]));
			cmd.AddParameter("fContrast", SliderToBCS(afValue[idContrast]));
			cmd.AddParameter("fBrightness", SliderToBCS(afValue[idBrightness]));
			cmd.AddParameter("fGamma", SliderToGamma(afValue[idGamma]));
			Preview.ProcessCommand(cmd);
		}

		#endregion

		#region #private_members

		private double[] afDefault = new double[idMaxValue];
		private double[] afMin = new double[idMaxValue];
		private double[] afMax = new double[idMaxValue];
		private double[] afValue = new double[idMaxValue];

		private MovieStudio.Interop.ItemData.VideoEffectItemData m_VideoEffectItemData = null;

		private bool	m_bBlockUpdate;

		/// <summary>
		/// The four sliders use slots 8 to 11 of arrays sized idMaxValue (12); Init fills all 12
		/// with the same defaults.
		/// </summary>
		private static int idBrightness = 8;
		private static int idContrast = 9;
		private static int idGamma = 10;
		private static int idSaturation = 11;
		private static int idMaxValue = 12;

		#endregion

	}
}
