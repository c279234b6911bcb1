/*
 * Wraps native objects from moviestudio_shared.dll as managed classes: audio effects, audio item
 * data and effect descriptions. Each wrapper holds only a native pointer, which it passes to its
 * base class. Every property reads or writes the native object directly through a P/Invoke call,
 * so no value is cached on the managed side. Setters call the native setter first and then
 * firePropertyChanged with the property name, so listeners that read the value back see the new
 * one. Parameterless constructors pass IntPtr.Zero to the base and then assign instance a native
 * object created by class name; the IntPtr constructors wrap an object that already exists.
 */
namespace MovieStudio.Interop {
	using System;
	using System.Collections.Generic;
	using Dbg = System.Diagnostics.Debug;
	using System.Runtime.InteropServices; //For the Dll Imports 
	using Constants = Peru.Constants;
	using Peru;

	using System.Collections;

	namespace ItemData {


		/// <summary>
		/// Common base for the audio effect wrappers. It adds nothing over XmlSerializable and is
		/// the type that AudioItemData.GetEffect returns and AddEffect accepts.
		/// </summary>
		public class AudioEffect : XmlSerializable {

			public AudioEffect(IntPtr _instance)
				: 
			base(_instance) { }
		}

		public class AudioEqualizerEffect : AudioEffect {

			[DllImport ("moviestudio_shared.dll" )]
			private static extern PresetEnum moviestudio_CAudioEqualizerEffect_getPreset (IntPtr pInstance); // returns CAudioEqualizerEffect::PresetEnum
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioEqualizerEffect_setPreset (IntPtr pInstance,PresetEnum preset); // returns void

			
			

			/// <summary>
			/// The enum crosses the native boundary by value in both directions, so these explicit
			/// numbers are what the native side receives. Renumbering an entry changes which preset
			/// a stored value selects.
			/// </summary>
			public enum PresetEnum {
				preset_linear = 0,
				preset_increasebass = 1,
				preset_decreasebass = 2,
				preset_increaseheights = 3,
				preset_decreaseheights = 4,
				preset_loudness = 5,
				preset_acoustic = 6,
				preset_dance = 7,
				preset_electronic = 8,
				preset_singing = 9,
				preset_hall = 10,
				preset_hiphop = 11,
				preset_jazz = 12,
				preset_classic = 13,
				preset_latin = 14,
				preset_pop = 15,
				preset_rnb = 16,
				preset_rock = 17,
				preset_voice = 18
			}
			

			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioEqualizerEffect() : base(IntPtr.Zero) {
				// The base constructor was given IntPtr.Zero, so until this assignment runs the
				// wrapper points at nothing; the native object is created here by its class name.
				instance = XmlSerializable.createNativeClass("CAudioEqualizerEffect");
			}
			
			
				public AudioEqualizerEffect(IntPtr _instance)
					: 
				base(_instance) { }

				/// <summary>
				/// The getter returns whatever number the native object holds; a value outside the
				/// named members still converts to PresetEnum without error.
				/// </summary>
				public AudioEqualizerEffect.PresetEnum Preset 
			{
					get { 
					return moviestudio_CAudioEqualizerEffect_getPreset(Instance);
				}
					set { 
					moviestudio_CAudioEqualizerEffect_setPreset(Instance,value);
					firePropertyChanged("Preset");
				}
			}
			

			
			}
		/// <summary>
		/// Each of the four values is forwarded unchanged to the native object; no range or
		/// consistency between StartTime, Duration and the two volumes is enforced here.
		/// </summary>
		public class AudioFadeEffect : AudioEffect {

			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioFadeEffect_getFromVolume (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioFadeEffect_setFromVolume (IntPtr pInstance,double fFromVolume); // returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioFadeEffect_getToVolume (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioFadeEffect_setToVolume (IntPtr pInstance,double fToVolume); // returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioFadeEffect_getStartTime (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioFadeEffect_setStartTime (IntPtr pInstance,double fStartTime); // returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioFadeEffect_getDuration (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioFadeEffect_setDuration (IntPtr pInstance,double fStartTime); // returns void

			
			

			

			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioFadeEffect() : base(IntPtr.Zero) {
				instance = XmlSerializable.createNativeClass("CAudioFadeEffect");
			}
			
			
				public AudioFadeEffect(IntPtr _instance)
					: 
				base(_instance) { }

				public double FromVolume 
			{
					get { 
					return moviestudio_CAudioFadeEffect_getFromVolume(Instance);
				}
					set { 
					moviestudio_CAudioFadeEffect_setFromVolume(Instance,value);
					firePropertyChanged("FromVolume");
				}
			}
			
				public double ToVolume 
			{
					get { 
					return moviestudio_CAudioFadeEffect_getToVolume(Instance);
				}
					set { 
					moviestudio_CAudioFadeEffect_setToVolume(Instance,value);
					firePropertyChanged("ToVolume");
				}
			}
			
				public double StartTime 
			{
					get { 
					return moviestudio_CAudioFadeEffect_getStartTime(Instance);
				}
					set { 
					moviestudio_CAudioFadeEffect_setStartTime(Instance,value);
					firePropertyChanged("StartTime");
				}
			}
			
				public double Duration 
			{
					get { 
					return moviestudio_CAudioFadeEffect_getDuration(Instance);
				}
					set { 
					moviestudio_CAudioFadeEffect_setDuration(Instance,value);
					firePropertyChanged("Duration");
				}
			}
			

			
			}
		/// <summary>
		/// Audio clip item. The source URI and source length are set only through Init, while the
		/// start offset, the reference id and the effect list can change afterwards.
		/// </summary>
		public class AudioItemData : ItemData , IReferenceItemData {

			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioItemData_Init (IntPtr pInstance,[MarshalAs(UnmanagedType.LPWStr)] string pURI,double fAudioSourceDuration); 
				
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioItemData_getAudioStartTime (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioItemData_setAudioStartTime (IntPtr pInstance,double fValue); // returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioItemData_getAudioSourceDuration (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CAudioItemData_getURI (IntPtr pInstance); // returns CUri*
			[DllImport ("moviestudio_shared.dll" )]
			private static extern int moviestudio_CAudioItemData_getEffectCount (IntPtr pInstance); // returns int
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr  moviestudio_CAudioItemData_getEffect (IntPtr pInstance,int i); 
				// returns CAudioEffect
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void  moviestudio_CAudioItemData_addEffect (IntPtr pInstance,IntPtr pEffect); 
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void  moviestudio_CAudioItemData_removeEffect (IntPtr pInstance,int i); 
				// returns void

			
			[DllImport ("moviestudio_shared.dll" )]
			private static extern long moviestudio_IReferenceItemData_getReferenceId (IntPtr instance); // returns long long
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_IReferenceItemData_setReferenceId (IntPtr instance,long nReferenceId); // returns void


			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioItemData() : base(IntPtr.Zero) {
				instance = XmlSerializable.createNativeClass("CAudioItemData");
			}
			
			
				public AudioItemData(IntPtr _instance)
					: 
				base(_instance) { }

				/// <summary>
				/// C# long is 64 bits, the same width as the native long long, so ids pass through
				/// without truncation.
				/// </summary>
				public long ReferenceId 
			{
				get { 
					return  moviestudio_IReferenceItemData_getReferenceId(this.Instance);
				}
					set { 
					moviestudio_IReferenceItemData_setReferenceId(this.Instance,value);
					firePropertyChanged("ReferenceId");
				   }
			}
			

							/// <summary>
							/// The native Init runs first, so the URI and AudioSourceDuration
							/// getters already return the new values when the two change events
							/// fire. The inherited Duration is then set to the full source length:
							/// a 12.5 second file gives Duration 12.5. The URI goes over as a
							/// UTF-16 string from ToString, so a null URI throws
							/// NullReferenceException before any native call.
							/// </summary>
							public void Init(Peru.Uri URI,double AudioSourceDuration)
					
				{ moviestudio_CAudioItemData_Init(Instance,URI.ToString(),AudioSourceDuration);
				firePropertyChanged("URI");
				firePropertyChanged("AudioSourceDuration");
				this.Duration = AudioSourceDuration; }
				/// <summary>
				/// Builds a new Peru.Uri from the native string on every read, so two reads give
				/// two distinct objects.
				/// </summary>
				public Peru.Uri URI { get { return new Peru.Uri(Peru.String.getString(moviestudio_CAudioItemData_getURI(Instance))); } }
				
				public double AudioSourceDuration { get { return moviestudio_CAudioItemData_getAudioSourceDuration(Instance); } }
				
				public int EffectCount { get { return moviestudio_CAudioItemData_getEffectCount(Instance); } }
				
				/// <summary>
				/// The index is passed straight to native without a managed bounds check.
				/// createObjectFromClassname wraps the returned pointer, and the cast throws
				/// InvalidCastException if the resulting object is not an AudioEffect.
				/// </summary>
				public AudioEffect GetEffect (int i)
					
					{
					IntPtr instance = moviestudio_CAudioItemData_getEffect(Instance,i);
					return (AudioEffect)XmlSerializable.createObjectFromClassname(instance);
					}
					
				/// <summary>
				/// Only the native pointer of the effect is handed over, so a null effect throws
				/// NullReferenceException here. Unlike the property setters, AddEffect and
				/// RemoveEffect raise no property-change event.
				/// </summary>
				public void AddEffect (AudioEffect effect)
					
				{ moviestudio_CAudioItemData_addEffect(Instance,effect.Instance); }
					
					
				public void RemoveEffect (int i)
					
				{ moviestudio_CAudioItemData_removeEffect(Instance,i); }
				
				
				/// <summary>
				/// The offset into the source audio, stored natively; setting it raises
				/// "AudioStartTime" after the native write.
				/// </summary>
				public double AudioStartTime {
					get{ return moviestudio_CAudioItemData_getAudioStartTime(Instance); }
					set {
							moviestudio_CAudioItemData_setAudioStartTime(Instance,value);
							firePropertyChanged("AudioStartTime");
						}
				}
				
				
				/// <summary>
				/// Always false for audio items; the maximum length is tied to the source audio
				/// through the override below.
				/// </summary>
				public override bool MaxDurationCanBeOverwritten() { return false; 
			}
			
				/// <summary>
				/// Caps the suggested length at the source audio length, read live from native on
				/// each call: 30 seconds of source suggests at most 30 seconds.
				/// </summary>
				public override double GetSuggestedMaximumAllowedDuration() { return AudioSourceDuration; 
			}
			

			
		}
		public class AudioVolumeChangeEffect : AudioEffect {

			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioVolumeChangeEffect_setVolumeFactor (IntPtr pInstance,double fValue); 
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioVolumeChangeEffect_getVolumeFactor (IntPtr pInstance); 
				// returns double

			
			

			

			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioVolumeChangeEffect() : base(IntPtr.Zero) {
				instance = XmlSerializable.createNativeClass("CAudioVolumeChangeEffect");
			}
			
			
				public AudioVolumeChangeEffect(IntPtr _instance)
					: 
				base(_instance) { }

				/// <summary>
				/// AudioNormalizeEffect inherits this property, so the same native getter and
				/// setter also run on CAudioNormalizeEffect objects.
				/// </summary>
				public double VolumeFactor 
			{
					get { 
					return moviestudio_CAudioVolumeChangeEffect_getVolumeFactor(Instance);
				}
					set { 
					moviestudio_CAudioVolumeChangeEffect_setVolumeFactor(Instance,value);
					firePropertyChanged("VolumeFactor");
				}
			}
			

			
			}
		/// <summary>
		/// Declares no members of its own. Only the native class created by its default constructor
		/// differs, and VolumeFactor comes from AudioVolumeChangeEffect.
		/// </summary>
		public class AudioNormalizeEffect : AudioVolumeChangeEffect {


			
			

			
			

			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioNormalizeEffect() : base(IntPtr.Zero) {
				// The chained base constructor is the IntPtr one, so no CAudioVolumeChangeEffect
				// is created before this CAudioNormalizeEffect.
				instance = XmlSerializable.createNativeClass("CAudioNormalizeEffect");
			}
			
			
				public AudioNormalizeEffect(IntPtr _instance)
					: 
				base(_instance) { }

			

			
			}
		public class AudioSpeedEffect : AudioEffect {

			[DllImport ("moviestudio_shared.dll" )]
			private static extern double moviestudio_CAudioSpeedEffect_getSpeedFactor (IntPtr pInstance); // returns double
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CAudioSpeedEffect_setSpeedFactor (IntPtr pInstance,double fValue); // returns void



			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public AudioSpeedEffect() : base(IntPtr.Zero) {
				instance = XmlSerializable.createNativeClass("CAudioSpeedEffect");
			}
			
			
				public AudioSpeedEffect(IntPtr _instance)
					: 
				base(_instance) { }

				/// <summary>
				/// The factor is stored and returned as given; no range is enforced on the managed
				/// side.
				/// </summary>
				public double SpeedFactor 
			{
					get { 
					return moviestudio_CAudioSpeedEffect_getSpeedFactor(Instance);
				}
					set { 
					moviestudio_CAudioSpeedEffect_setSpeedFactor(Instance,value);
					firePropertyChanged("SpeedFactor");
				}
			}
			

			
			}
	}
	
	namespace EffectXml {
			/// <summary>
			/// Read-only view of an effect description. It can be built only inside this assembly
			/// from an existing native pointer, and every getter converts a native string or URI on
			/// each call.
			/// </summary>
			public class EffectXml : BaseObject {
				
				/// <summary>
				/// GetEffectType casts the native int directly, so 0, 1 and 2 map to these names
				/// and any other number yields an unnamed EffectType value.
				/// </summary>
				public enum EffectType {
					et_unknown = 0,
					et_transition = 1,
					et_filter =2
				}
			
				[DllImport ("moviestudio_shared.dll" )]
				private static extern int moviestudio_CEffectXml_getType (IntPtr pInstance); // returns EffectType
				[DllImport ("moviestudio_shared.dll" )]
				private static extern IntPtr moviestudio_CEffectXml_getDefaultText (IntPtr pInstance); // returns string
				[DllImport ("moviestudio_shared.dll" )]
				private static extern IntPtr moviestudio_CEffectXml_getTextID (IntPtr pInstance); // returns string
				[DllImport ("moviestudio_shared.dll" )]
				private static extern IntPtr moviestudio_CEffectXml_getEffectURIRelative (IntPtr pInstance); // returns CUri*
				[DllImport ("moviestudio_shared.dll" )]
				private static extern IntPtr moviestudio_CEffectXml_getEffectURI (IntPtr pInstance); // returns CUri*
				[DllImport ("moviestudio_shared.dll" )]
				private static extern IntPtr moviestudio_CEffectXml_getIconURIForSize(IntPtr pInstance, int nSize); // returns CUri*


        
			internal EffectXml(IntPtr _instance)
				: 
			base(_instance) { }
			
				/// <summary>
				/// This is a property despite its Get prefix, so callers use it without
				/// parentheses.
				/// </summary>
				public EffectType GetEffectType {
					get { return (EffectType)moviestudio_CEffectXml_getType(Instance); }
				}
				
				public string GetTextID() {
					return Peru.String.getString(moviestudio_CEffectXml_getTextID(Instance));
				}
				
				public string GetDefaultText() {
					return Peru.String.getString(moviestudio_CEffectXml_getDefaultText(Instance));
				}
				
				public Peru.Uri GetEffectUriRelative()
				{
					return new Peru.Uri(Peru.String.getString(moviestudio_CEffectXml_getEffectURIRelative(Instance)));
				}
				
				public Peru.Uri GetEffectUri()
				{
					return new Peru.Uri(Peru.String.getString(moviestudio_CEffectXml_getEffectURI(Instance)));
				}
				
				public Peru.Uri GetIconURIForSize(int nSize)
				{
            // The icon path for the requested size is fetched as a native string.
            var path = Peru.String.getString(moviestudio_CEffectXml_getIconURIForSize(Instance, nSize));
            // Unlike the other URI getters, a null, empty or whitespace path yields null instead
            // of a Uri, so callers must be ready for no icon at a given size.
            if (string.IsNullOrWhiteSpace(path)) return null;
					return new Peru.Uri(path);
				}
				


				
			
			}
	}
	
	


	
	
	
	
}
