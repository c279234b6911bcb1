/*
 * Edits the visual and audio effects of one video item by loading its existing effects into
 * per-effect slider values, letting the user change them through bound properties and buttons, and
 * rebuilding the item's effect lists from those values. The constructor captures the normalize
 * factor, and Init must then run to query the effects provider for available filters, set ranges
 * and defaults, and read the item's effects into the afValue array. While loading, every effect is
 * stripped from the item, so the item only carries effects again once getModifiedItemData calls
 * UpdateItemEffectData. The m_bBlockUpdate flag keeps loading from being reported as a user
 * change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Peru = Peru.Interop;
using Adav = Adav2.Interop;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Interop = MovieStudio.Interop;
using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Wizzards;

namespace MovieStudio.Controls
{
	/// <summary>
	/// Interaction logic for VideoEffectsControl.xaml
	/// </summary>
	public partial class VideoEffectsControl : ItemEditControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Each id indexes the five parallel arrays below; the ids run 0 to 14 and idMaxValue (15)
		/// is the array length, so a new effect needs a new id below idMaxValue and a larger
		/// idMaxValue.
		/// </summary>
		private static int idGreyScale = 0;
		private static int idSepia = 1;
		private static int idInverse = 2;
		private static int idOldMovie = 3;
		private static int idSharpen = 4;
		private static int idNormalize = 5;
		private static int idSpeed = 6;
		private static int idVolume = 7;
		private static int idBrightness = 8;
		private static int idContrast = 9;
		private static int idGamma = 10;
		private static int idSaturation = 11;
		private static int idRotation = 12;
		private static int idFlipH = 13;
		private static int idFlipV = 14;
		private static int idMaxValue = 15;

		/// <summary>
		/// Per-effect state indexed by the id constants: availability from the provider and the
		/// slider range and default, all filled in Init.
		/// </summary>
		private bool[] abEnabled = new bool[idMaxValue];
		private double[] afDefault = new double[idMaxValue];
		private double[] afMin = new double[idMaxValue];
		private double[] afMax = new double[idMaxValue];
		/// <summary>
		/// Current value in slider units (e.g. speed 100 for factor 1.0, rotation in degrees, flips
		/// as 0 or 1, normalize as 1 or -1); UpdateItemEffectData turns these back into effect
		/// objects.
		/// </summary>
		private double[] afValue = new double[idMaxValue];

		/// <summary>
		/// The order here is the order the combo list is filled in Init, with None always first
		/// when any effect is available.
		/// </summary>
		public enum SimpleVideoEffect
		{
			None = 0,
			GreyScale,
			Sepia,
			Inverse,
			OldMovie
		}

		private FilterEffectsProvider m_EffectsProvider;
		private VideoItemData m_VideoItem;
		/// <summary>
		/// True while Init runs, so that setting slider values (which may call the bound setters)
		/// does not reach base.HandleItemChanged.
		/// </summary>
		private bool m_bBlockUpdate;
		private SimpleVideoEffect m_ActualShaderEffect;
		/// <summary>
		/// Normalize volume factor kept from the item's first normalize effect, so re-adding the
		/// effect on save keeps the earlier factor; 1.0 when there is none.
		/// </summary>
		private double m_fNormalizeFactor;

		ObservableCollection<SimpleVideoEffect> m_SpecialVideoEffectList;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Reads the normalize factor before InitializeComponent and before Init, which later
		/// strips every audio effect from the item and would lose it.
		/// </summary>
		public VideoEffectsControl(ItemData item, ItemEditControlListener listener, FilterEffectsProvider EffectsProvider)
			: base(item, listener)
		{
			m_bBlockUpdate = false;
			m_EffectsProvider = EffectsProvider;
			m_VideoItem = (VideoItemData)m_ItemData;
			m_fNormalizeFactor = 1.0;

			for (int i = 0; i < m_VideoItem.AudioEffectCount; i++)
			{
				if (m_VideoItem.GetAudioEffect(i) is AudioNormalizeEffect)
				{
					m_fNormalizeFactor = ((AudioNormalizeEffect)m_VideoItem.GetAudioEffect(i)).VolumeFactor;
					break;
				}
			}

			InitializeComponent();

			// Binds the XAML to this control's own properties, such as Brightness, EffectItems and
			// the Visibility getters.
			this.DataContext = this;
		}

		/// <summary>
		/// Loads the item's effects into the editor; the steps must stay in this order, because
		/// values are reset to defaults before the item is read, and sliders are set only after the
		/// read.
		/// </summary>
		public override void Init()
		{
			m_bBlockUpdate = true;

			// dynamsich check, wich effekts are available

			abEnabled[idGreyScale] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterGreyscale);
			abEnabled[idSepia] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterSepia);
			abEnabled[idInverse] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterInverse);
			abEnabled[idOldMovie] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterOldMovie);
			abEnabled[idBrightness] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterColor);
			// Contrast, gamma and saturation have no query of their own and follow brightness,
			// since all four come from the single color filter.
			abEnabled[idContrast] = abEnabled[idBrightness];
			abEnabled[idGamma] = abEnabled[idBrightness];
			abEnabled[idSaturation] = abEnabled[idBrightness];
			abEnabled[idSharpen] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterSharpen);
			abEnabled[idNormalize] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterNormalize);
			abEnabled[idSpeed] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterSpeed);
			abEnabled[idVolume] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterVolume);
			abEnabled[idRotation] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterRotation);
			abEnabled[idFlipH] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterFlip);
			abEnabled[idFlipV] = m_EffectsProvider.EffectAvailable(FeatureStructDefines.nEffectFilterFlip);

			// Raised after abEnabled is filled so that the bound Visibility getters are read
			// again.
			this.notifyPropertyChanged("BrightnessVisibility");
			this.notifyPropertyChanged("ContrastVisibility");
			this.notifyPropertyChanged("GammaVisibility");
			this.notifyPropertyChanged("SaturationVisibility");
			this.notifyPropertyChanged("SharpenVisibility");
			this.notifyPropertyChanged("NormalizeVisibility");
			this.notifyPropertyChanged("SpeedVisibility");
			this.notifyPropertyChanged("VolumeVisibility");
			this.notifyPropertyChanged("RotationVisibility");
			this.notifyPropertyChanged("FlipVisibility");

			// Set combobox contents
			m_SpecialVideoEffectList = new ObservableCollection<SimpleVideoEffect>();
			EffectsComboBox.Items.Clear();

			// Only available, if one of the effects is available

			if (abEnabled[idGreyScale] || abEnabled[idSepia] || abEnabled[idInverse] || abEnabled[idOldMovie])
			{
				// When none of the four shader effects exist, the grid is hidden and the list
				// stays empty; otherwise None is offered first, followed only by the available
				// effects.
				EffectsGrid.Visibility = Visibility.Visible;

				m_SpecialVideoEffectList.Add(SimpleVideoEffect.None);
				if (abEnabled[idGreyScale]) m_SpecialVideoEffectList.Add(SimpleVideoEffect.GreyScale);
				if (abEnabled[idSepia]) m_SpecialVideoEffectList.Add(SimpleVideoEffect.Sepia);
				if (abEnabled[idInverse]) m_SpecialVideoEffectList.Add(SimpleVideoEffect.Inverse);
				if (abEnabled[idOldMovie]) m_SpecialVideoEffectList.Add(SimpleVideoEffect.OldMovie);
			}
			else
			{
				EffectsGrid.Visibility = Visibility.Collapsed;
			}

			// Set Min, Max and Default Values

			for (int i = 0; i < idMaxValue; i++)
			{
				// Generic range is -100 to 100 around 0; the lines after this loop override it for
				// speed, sharpen, rotation and the flips.
				afDefault[i] = 0;
				afMin[i] = -100;
				afMax[i] = 100;
			}

			// Speed slider 50 to 200 maps through SliderToSpeed to a factor of 0.5 to 2.0, with
			// 100 meaning normal speed.
			afMin[idSpeed] = 50;
			afMax[idSpeed] = 200;
			afDefault[idSpeed] = 100;
			afMin[idSharpen] = 0;
			afMax[idSharpen] = 100;
			afDefault[idSharpen] = 0;
			// Rotation and flips have no slider, so their zero min and max are never applied as a
			// clamp to their values; only their default of 0 is used, as the "unchanged"
			// reference.
			afMin[idRotation] = 0;
			afMax[idRotation] = 0;
			afDefault[idRotation] = 0;
			afMin[idFlipH] = 0;
			afMax[idFlipH] = 0;
			afDefault[idFlipV] = 0;
			afMin[idFlipV] = 0;
			afMax[idFlipV] = 0;
			afDefault[idFlipH] = 0;

			// Read and Set Initial Values from ItemData

			m_ActualShaderEffect = SimpleVideoEffect.None;

			for (int i = 0; i < idMaxValue; i++)
			{
				// Values start at their defaults so that any effect missing from the item reads as
				// unchanged.
				afValue[i] = afDefault[i];
			}

			// Also empties the item's effect lists (see InitEffectValuesFromItem).
			InitEffectValuesFromItem();

			// Only enabled sliders receive ranges and values; the remaining ones keep whatever
			// they had and are hidden by the Visibility properties.
			InitSlider(this.BrightnessSlider, idBrightness, "Brightness");
			InitSlider(this.ContrastSlider, idContrast, "Contrast");
			InitSlider(this.GammaSlider, idGamma, "Gamma");
			InitSlider(this.SharpenSlider, idSharpen, "Sharpen");
			InitSlider(this.SpeedSlider, idSpeed, "Speed");
			InitSlider(this.VolumeSlider, idVolume, "Volume");
			InitSlider(this.SaturationSlider, idSaturation, "Saturation");
			

			m_bBlockUpdate = false;
		}

		/// <summary>
		/// Maps a shader URI back to an enum value by comparing it with each provider URI in turn;
		/// an unknown URI leaves the selection at None and so drops that shader on the next save.
		/// </summary>
		private void UpdateActualShaderUriId(Peru.Uri uri)
		{
			if (uri.Equals(m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterGreyscale)))
			{
				m_ActualShaderEffect = SimpleVideoEffect.GreyScale;
			}
			else if (uri.Equals(m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterInverse)))
			{
				m_ActualShaderEffect = SimpleVideoEffect.Inverse;
			}
			else if (uri.Equals(m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterSepia)))
			{
				m_ActualShaderEffect = SimpleVideoEffect.Sepia;
			}
			else if (uri.Equals(m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterOldMovie)))
			{
				m_ActualShaderEffect = SimpleVideoEffect.OldMovie;
			}
			else
			{
				m_ActualShaderEffect = SimpleVideoEffect.None;
			}
		}

		/// <summary>
		/// Inverse of UpdateActualShaderUriId; returns null for None, which UpdateItemEffectData
		/// avoids by checking for None first.
		/// </summary>
		private Peru.Uri GetActualShaderEffectUri()
		{
			switch (m_ActualShaderEffect)
			{
				case SimpleVideoEffect.GreyScale:
					return m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterGreyscale);
				case SimpleVideoEffect.Sepia:
					return m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterSepia);
				case SimpleVideoEffect.Inverse:
					return m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterInverse);
				case SimpleVideoEffect.OldMovie:
					return m_EffectsProvider.GetEffectShaderUri(FeatureStructDefines.nEffectFilterOldMovie);
				default:
					return null;
			}
		}

		/// <summary>
		/// Brightness, contrast and saturation are stored as fractions and shown in hundredths:
		/// 0.25 becomes slider 25, and slider -40 becomes -0.4.
		/// </summary>
		private double BCSToSlider(double fValue)
		{
			return fValue * 100;
		}

		private double SliderToBCS(double fValue)
		{
			return fValue / 100;
		}

		/// <summary>
		/// Gamma uses two scales: negative values map 1:100 and positive 1:50, so slider -100..0 is
		/// -1..0 and slider 0..100 is 0..2; e.g. gamma 1.5 gives slider 75, and slider 75 gives
		/// back 1.5.
		/// </summary>
		private double GammaToSlider(double fValue)
		{
			if (fValue <= 0)
				return fValue * 100;
			return fValue * 50;
		}

		private double SliderToGamma(double fValue)
		{
			if (fValue <= 0)
				return fValue / 100;
			return fValue / 50;
		}

		private double SharpnessToSlider(double fValue)
		{
			return fValue * 100;
		}

		private double SliderToSharpness(double fValue)
		{
			return fValue / 100;
		}

		private double SpeedToSlider(double fValue)
		{
			return fValue * 100;
		}

		private double SliderToSpeed(double fValue)
		{
			return fValue / 100;
		}

		/// <summary>
		/// Volume factor 1.0 is slider 0, factor 0 is -100 and factor 2.0 is 100; e.g. factor 0.5
		/// gives slider -50.
		/// </summary>
		private double VolumeToSlider(double fValue)
		{
			return fValue * 100 - 100;
		}

		/// <summary>
		/// Inverse of VolumeToSlider: slider 30 gives (30 + 100) / 100 = 1.3.
		/// </summary>
		private double SliderToVolume(double fValue)
		{
			return (fValue + 100) / 100;
		}

		/// <summary>
		/// Removes from index 0 until the counts reach zero, emptying both the video and the audio
		/// effect lists.
		/// </summary>
		private void CleanItemEffectData()
		{
			// remove all effects

			while (m_VideoItem.EffectCount > 0)
			{
				m_VideoItem.RemoveEffect(0);
			}

			// remove all audio effects

			while (m_VideoItem.AudioEffectCount > 0)
			{
				m_VideoItem.RemoveAudioEffect(0);
			}
		}

		/// <summary>
		/// Flip state is stored as 1 or 0 so that HandleFlipItemChanged can toggle it with 1 -
		/// value.
		/// </summary>
		private double FlipToValue(bool bFlip)
		{
			return bFlip?1:0;
		}

		/// <summary>
		/// Converts radians to degrees: π/2 becomes 90.
		/// </summary>
		private double RotationToValue(double fValue)
		{
			return fValue / Math.PI * 180;
		}

		/// <summary>
		/// Wraps degrees into the range -180 to 180 before converting, so accumulated button
		/// presses stay small: 270 becomes -90, which gives -π/2, and -450 becomes -90 as well.
		/// </summary>
		private double ValueToRotation(double fValue)
		{
			while (fValue > 180)
			{
				fValue -= 360;
			}
			while (fValue < -180)
			{
				fValue += 360;
			}
			double rad = fValue / 180 * Math.PI;
			return rad;
		}

		/// <summary>
		/// Rebuilds the item's effect lists from afValue, starting from empty lists, and adds only
		/// those effects whose values differ from the default; video effects go in the order
		/// rotate/flip, color, shader, speed, and audio effects in the order speed, volume,
		/// normalize.
		/// </summary>
		private void UpdateItemEffectData()
		{
			CleanItemEffectData();

			// Rotate / Flip

			bool bRotation;
			bool bHorzFlip;
			bool bVertFlip;

			// Each part counts only when it differs from its default by the given 0.00001
			// tolerance and its filter is available; a rotation of 360 degrees is still non-zero
			// here and is written as a rotation that ValueToRotation wraps to 0.
			bRotation = utils.IsDoubleNotEqual(afValue[idRotation], afDefault[idRotation], 0.00001) && abEnabled[idRotation];
			bHorzFlip = utils.IsDoubleNotEqual(afValue[idFlipH], afDefault[idFlipH], 0.00001) && abEnabled[idFlipH];
			bVertFlip = utils.IsDoubleNotEqual(afValue[idFlipV], afDefault[idFlipV], 0.00001) && abEnabled[idFlipV];

			if (bRotation || bHorzFlip || bVertFlip)
			{
				VideoRotateFlipEffect Effect = new VideoRotateFlipEffect();
				if (bRotation)
				{
					Effect.RotationRadians = ValueToRotation(afValue[idRotation]);
				}
				if (bHorzFlip)
				{
					Effect.IsFlipHorizontal = true;
				}
				if (bVertFlip)
				{
					Effect.IsFlipVertical = true;
				}
				m_VideoItem.AddEffect(Effect);
			}


			// Brightness - Contrast - Saturation - Gamma - Sharpness

			if (utils.IsDoubleNotEqual(afValue[idBrightness], afDefault[idBrightness], 0.00001) ||
				utils.IsDoubleNotEqual(afValue[idContrast], afDefault[idContrast], 0.00001) ||
				utils.IsDoubleNotEqual(afValue[idSaturation], afDefault[idSaturation], 0.00001) ||
				utils.IsDoubleNotEqual(afValue[idGamma], afDefault[idGamma], 0.00001) ||
				utils.IsDoubleNotEqual(afValue[idSharpen], afDefault[idSharpen], 0.00001))
			{
				// A single color correction effect carries all five values, so a change to any one
				// of them writes the other four too, each converted from slider units.
				VideoColorCorrectionEffect Effect = new VideoColorCorrectionEffect();
				Effect.Brightness = SliderToBCS(afValue[idBrightness]);
				Effect.Contrast = SliderToBCS(afValue[idContrast]);
				Effect.Saturation = SliderToBCS(afValue[idSaturation]);
				Effect.Gamma = SliderToGamma(afValue[idGamma]);
				Effect.Sharpness = SliderToSharpness(afValue[idSharpen]);
				m_VideoItem.AddEffect(Effect);
			}

			// Add Special Effects

			if (m_ActualShaderEffect != SimpleVideoEffect.None)
			{
				// Only one shader effect is ever written, the one matching the current selection.
				SimpleShaderEffect Effect = new SimpleShaderEffect();
				Effect.URI = GetActualShaderEffectUri();
				m_VideoItem.AddEffect(Effect);
			}

			// Add Speed Effect

			if (utils.IsDoubleNotEqual(afValue[idSpeed], afDefault[idSpeed], 0.00001))
			{
				{
					// Speed is written as both a video and an audio speed effect with the same
					// factor, e.g. slider 150 gives 1.5 for each.
					VideoSpeedEffect Effect = new VideoSpeedEffect();
					Effect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
					m_VideoItem.AddEffect(Effect);
				}
				{
					AudioSpeedEffect Effect = new AudioSpeedEffect();
					Effect.SpeedFactor = SliderToSpeed(afValue[idSpeed]);
					m_VideoItem.AddAudioEffect(Effect);
				}
			}

			// Add Volume Effect
			if (utils.IsDoubleNotEqual(afValue[idVolume], afDefault[idVolume], 0.00001))
			{
				{
					// Only a non-zero slider is written, so slider 0 (factor 1.0) adds no volume
					// effect.
					AudioVolumeChangeEffect Effect = new AudioVolumeChangeEffect();
					Effect.VolumeFactor = SliderToVolume(afValue[idVolume]);
					m_VideoItem.AddAudioEffect(Effect);
				}

			}

			// Add Normailze Effect
			if (this.NormalizeChecked)
			{
				// Uses the factor saved by the constructor rather than computing a new one.
				AudioNormalizeEffect Effect = new AudioNormalizeEffect();
				Effect.VolumeFactor = m_fNormalizeFactor;
				m_VideoItem.AddAudioEffect(Effect);
			}
		}

		/// <summary>
		/// Reads the item's effects into afValue, clamping most values to their slider ranges, and
		/// then strips all effects from the item; if the item holds more than one effect of a type,
		/// the later one wins.
		/// </summary>
		private void InitEffectValuesFromItem()
		{
			// first - check all special effects

			for (int i = 0; i < m_VideoItem.EffectCount; i++)
			{
				// Effects are matched by type, tested in the order color correction, rotate/flip,
				// speed and shader; other types are ignored and lost in the cleanup at the end.
				VideoEffect Effect = m_VideoItem.GetEffect(i);

				VideoColorCorrectionEffect BalanceEffect = Effect as VideoColorCorrectionEffect;
				if (BalanceEffect != null)
				{
					// Out-of-range values are clamped: brightness 1.5 becomes slider 150, which is
					// then held at 100.
					afValue[idBrightness] = Math.Max(afMin[idBrightness], Math.Min(afMax[idBrightness], BCSToSlider(BalanceEffect.Brightness)));
					afValue[idContrast] = Math.Max(afMin[idContrast], Math.Min(afMax[idContrast], BCSToSlider(BalanceEffect.Contrast)));
					afValue[idSaturation] = Math.Max(afMin[idSaturation], Math.Min(afMax[idSaturation], BCSToSlider(BalanceEffect.Saturation)));
					afValue[idGamma] = Math.Max(afMin[idGamma], Math.Min(afMax[idGamma], GammaToSlider(BalanceEffect.Gamma)));
					afValue[idSharpen] = Math.Max(afMin[idSharpen], Math.Min(afMax[idSharpen], SharpnessToSlider(BalanceEffect.Sharpness)));
				}
				else
				{
					VideoRotateFlipEffect RotateFlipEffect = Effect as VideoRotateFlipEffect;
					if (RotateFlipEffect != null)
					{
						// Rotation and flips are read without clamping, so any angle the item
						// holds is kept in degrees.
						afValue[idRotation] = RotationToValue(RotateFlipEffect.RotationRadians);
						afValue[idFlipH] = FlipToValue(RotateFlipEffect.IsFlipHorizontal);
						afValue[idFlipV] = FlipToValue(RotateFlipEffect.IsFlipVertical);
					}
					else
					{
						VideoSpeedEffect SpeedEffect = Effect as VideoSpeedEffect;
						if (SpeedEffect != null)
						{
							afValue[idSpeed] = Math.Max(afMin[idSpeed], Math.Min(afMax[idSpeed], SpeedToSlider(SpeedEffect.SpeedFactor)));
						}
						else
						{
							SimpleShaderEffect SimpleEffect = Effect as SimpleShaderEffect;
							if (SimpleEffect != null)
							{
								UpdateActualShaderUriId(SimpleEffect.URI);
							}
						}
					}
				}
			}

			// check all audio effects
			afValue[idNormalize] = -1;
			// Normalize starts as -1 (unchecked) and becomes 1 if the item has any normalize
			// effect; the -1 matters because the default 0 would read as checked in GetBoolValue.
			for (int i = 0; i < m_VideoItem.AudioEffectCount; i++)
			{
				AudioEffect Effect = m_VideoItem.GetAudioEffect(i);
				AudioNormalizeEffect Normalize = Effect as AudioNormalizeEffect;
				if (Normalize != null)
				{
					afValue[idNormalize] = 1;
				}
				else
				{
					AudioVolumeChangeEffect Volume = Effect as AudioVolumeChangeEffect;
					if (Volume != null)
					{
						afValue[idVolume] = Math.Max(afMin[idVolume], Math.Min(afMax[idVolume], VolumeToSlider(Volume.VolumeFactor)));
					}
				}
			}

			// The item is left with no effects until UpdateItemEffectData rebuilds them in
			// getModifiedItemData.
			CleanItemEffectData();
		}

		/// <summary>
		/// Copies range and current value into an enabled slider; snapping to ticks of 1 keeps
		/// values whole, so e.g. speed moves in 0.01 factor steps.
		/// </summary>
		private void InitSlider(Slider slider, int nEffectId, string sContent)
		{
			if (!abEnabled[nEffectId])
				return;

			slider.Minimum = afMin[nEffectId];
			slider.Maximum = afMax[nEffectId];
			slider.SmallChange = 1;
			slider.LargeChange = 1;
			slider.TickFrequency = 1;
			slider.IsSnapToTickEnabled = true;

			slider.Value = afValue[nEffectId];
		}

		/// <summary>
		/// Writes the edited values back to the item and then returns a clone of it.
		/// </summary>
		public override ItemData getModifiedItemData()
		{
			UpdateItemEffectData();

			return this.m_ItemData.Clone(false);
		}

		/// <summary>
		/// Any value of zero or more counts as true; the normalize value is kept at 1 or -1 by Init
		/// and HandleBoolItemChanged.
		/// </summary>
		protected bool GetBoolValue(int nId)
		{
			return afValue[nId] >= 0.0;
		}

		/// <summary>
		/// Toggles a 0/1 flip value: 0 becomes 1 and 1 becomes 0, so two clicks return to no flip.
		/// </summary>
		protected void HandleFlipItemChanged(int nId)
		{
			afValue[nId] = 1 - afValue[nId];
			HandleItemChanged();
		}

		/// <summary>
		/// Adds the delta to the stored degrees without wrapping; wrapping happens only in
		/// ValueToRotation on save.
		/// </summary>
		protected void HandleRotationItemChanged(int nId, double fDelta)
		{
			afValue[nId] = afValue[nId] + fDelta;
			HandleItemChanged();
		}

		protected void HandleBoolItemChanged(int nId, bool bValue, string sInfo)
		{
			afValue[nId] = bValue ? 1 : -1;
			notifyPropertyChanged(sInfo);
			HandleItemChanged();
		}

		/// <summary>
		/// Clamps the incoming value to the slider's current range when a slider is given, then
		/// stores it, notifies bindings and reports the change.
		/// </summary>
		protected void HandleDoubleItemChanged(int nId, double fValue, string sInfo, Slider slider)
		{
			if (slider != null)
			{
				fValue = Math.Max(slider.Minimum, Math.Min(slider.Maximum, fValue));
			}
			afValue[nId] = fValue;
			notifyPropertyChanged(sInfo);
			HandleItemChanged();
		}

		/// <summary>
		/// Suppresses change reports while Init is loading values.
		/// </summary>
		protected override void HandleItemChanged()
		{
			if (m_bBlockUpdate)
				return;

			base.HandleItemChanged();
		}

		/// <summary>
		/// The bound slider properties below expose afValue in slider units; their setters route
		/// through HandleDoubleItemChanged and so clamp and report changes.
		/// </summary>
		public double Brightness
		{
			get
			{
				return afValue[idBrightness];
			}
			set
			{
				HandleDoubleItemChanged(idBrightness, value, "Brightness", this.BrightnessSlider);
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
				HandleDoubleItemChanged(idContrast, value, "Contrast", this.ContrastSlider);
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
				HandleDoubleItemChanged(idGamma, value, "Gamma", this.GammaSlider);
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
				HandleDoubleItemChanged(idSaturation, value, "Saturation", this.SaturationSlider);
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
				HandleDoubleItemChanged(idSharpen, value, "Sharpen", this.SharpenSlider);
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
				HandleDoubleItemChanged(idSpeed, value, "Speed", this.SpeedSlider);
			}
		}

		public double Volume
		{
			get
			{
				return afValue[idVolume];
			}
			set
			{
				HandleDoubleItemChanged(idVolume, value, "Volume", this.VolumeSlider);
			}
		}

		/// <summary>
		/// Stored in afValue as 1 or -1, not as a bool.
		/// </summary>
		public bool NormalizeChecked
		{
			get
			{
				return GetBoolValue(idNormalize);
			}
			set
			{
				HandleBoolItemChanged(idNormalize,  value, "Normalize");
			}
		}

		public ObservableCollection<SimpleVideoEffect> EffectItems
		{
			get
			{
				return m_SpecialVideoEffectList;
			}
		}

		/// <summary>
		/// Setting this only changes the selection; the item is not touched until
		/// UpdateItemEffectData runs.
		/// </summary>
		public SimpleVideoEffect SelectedEffect
		{
			get
			{
				return m_ActualShaderEffect;
			}
			set
			{
				m_ActualShaderEffect = value;
				this.notifyPropertyChanged("SelectedEffect");
				HandleItemChanged();
			}
		}



		/// <summary>
		/// Each Visibility property collapses its control when the matching filter is unavailable;
		/// Init raises change notifications for them after the availability query.
		/// </summary>
		public Visibility BrightnessVisibility
		{
			get
			{
				if (!this.abEnabled[idBrightness])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility ContrastVisibility
		{
			get
			{
				if (!this.abEnabled[idContrast])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility GammaVisibility
		{
			get
			{
				if (!this.abEnabled[idGamma])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility SaturationVisibility
		{
			get
			{
				if (!this.abEnabled[idSaturation])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility SharpenVisibility
		{
			get
			{
				if (!this.abEnabled[idSharpen])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility NormalizeVisibility
		{
			get
			{
				if (!this.abEnabled[idNormalize])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility SpeedVisibility
		{
			get
			{
				if (!this.abEnabled[idSpeed])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility VolumeVisibility
		{
			get
			{
				if (!this.abEnabled[idVolume])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		public Visibility RotationVisibility
		{
			get
			{
				if (!this.abEnabled[idRotation])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		/// <summary>
		/// Uses the vertical flip's availability, which Init takes from the same flip filter query
		/// as the horizontal flip.
		/// </summary>
		public Visibility FlipVisibility
		{
			get
			{
				if (!this.abEnabled[idFlipV])
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		private void ButttonHorzFlip_Click(object sender, RoutedEventArgs e)
		{
			this.HandleFlipItemChanged(idFlipH);
		}

		private void ButttonVertFlip_Click(object sender, RoutedEventArgs e)
		{
			this.HandleFlipItemChanged(idFlipV);
		}

		/// <summary>
		/// Right subtracts 90 degrees and left adds 90, matching the sign used by RotationToValue
		/// and ValueToRotation.
		/// </summary>
		private void ButtonRight_Click(object sender, RoutedEventArgs e)
		{
			this.HandleRotationItemChanged(idRotation, -90);
		}

		private void ButtonLeft_Click(object sender, RoutedEventArgs e)
		{
			this.HandleRotationItemChanged(idRotation, 90);
		}

		/// <summary>
		/// Each reset button assigns its default through the property setter, so clamping,
		/// notification and change reporting all apply.
		/// </summary>
		private void BrightnessResetButton_Click(object sender, RoutedEventArgs e)
		{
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

		private void VolumeResetButton_Click(object sender, RoutedEventArgs e)
		{
			Volume = afDefault[idVolume];
		}

		/// <summary>
		/// Runs the base OK handling first and then, if normalize is checked, asks the main window
		/// to normalize the item.
		/// </summary>
		protected override void Button_OK_Click(object sender, RoutedEventArgs e)
		{
			base.Button_OK_Click(sender, e);

			// normalize
			if (this.NormalizeChecked)
			{
				MainWindow.Instance.m_mainWindowUserControl.NormalizeItem(this.m_ItemData);
			}
		}

		/// <summary>
		/// Raises PropertyChanged only when a handler is attached; the string must match a bound
		/// property name.
		/// </summary>
		private void notifyPropertyChanged(string info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}
	}
}
