/*
 * Exposes product features from native code. Features turns a feature struct into read-only
 * properties, and FeatureStructDefines lists the effect filter bits. FileExtensions wraps a native
 * list of file extensions as an enumerable of strings. Each FileExtensions call goes to
 * moviestudio_shared.dll through the BaseObject's Instance pointer, and its enumerator asks for
 * the count again on each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop {
	/// <summary>
	/// Only this assembly can create it, from a struct handed in. Each bool property is true when
	/// its field is non-zero, so 1 and 2 both read as true and 0 reads as false.
	/// </summary>
	public class Features {
		private FeaturesStruct features{get;set;}
		internal Features(FeaturesStruct features){
			this.features = features;
		}
		
			public bool AnimatedThemes { get	     { return features.bAnimatedThemes         		!= 0;}}
			public bool EnableCodecInformation  { get {   return features.bEnableCodecInformation  	!= 0;}}
			public bool EnableMultiChannelEncoding  { get { return features.bEnableMultiChannelEncoding  != 0;}}
			public bool DisableSystemMessageBox { get {  return  features.bDisableSystemMessageBox      != 0;}}
			public bool EnableThemeCreationWizard { get {return  features.bEnableThemeCreationWizard     != 0;}}
			public bool EnableMarketingButtons { get {return  features.bEnableMarketingButtons         != 0;}}
			public bool ShowMainWindowSplitter { get {return  features.bShowMainWindowSplitter         != 0;}}
			public bool Mpeg4Enabled { get {return  features.bEnableMpeg4                  != 0;}}
			public bool DolbyEnabled { get {return  features.bEnableDolby                  != 0;}}
			public bool AACEnabled { get {return  features.bEnableAAC                    != 0;}}
			public bool X264Enabled { get {return  features.bEnableX264                   != 0;}}
			public bool Mpeg2Enabled { get {return  features.bEnableMpeg2                  != 0;}}
			public bool HdEncodingEnabled { get {return  features.bHdEncodingEnabled                != 0;}}
			public bool EnableConverterModule { get {return  features.bEnableConverterModule           != 0;}}
			public bool EnableCutCommercialsModule { get {return  features.bEnableCutCommercialsModule    != 0;}}
			public bool EnableCreateMovieModule { get {return  features.bEnableCreateMovieModule        != 0;}}
			/// <summary>
			/// Unlike the other properties, returned unchanged as a number rather than turned into
			/// a bool.
			/// </summary>
			public long EffectFilterFeatures { get {return features.nEffectFilterFeatures; }}
			public bool EnableMultipleTimelines { get {return  features.bEnableMultipleTimelines        != 0;}}
	}

	public class FeatureStructDefines {

		
		/// <summary>
		/// Each value is one distinct bit, from 0x1 up to 0x400, so several can share one long:
		/// Color | Sepia gives 0x41, and (x &amp; nEffectFilterSepia) != 0 tests for Sepia.
		/// </summary>
		public static readonly long nEffectFilterColor = 0x1;
		public static readonly long nEffectFilterSharpen = 0x2;
		public static readonly long nEffectFilterOldMovie = 0x4;
		public static readonly long nEffectFilterNormalize = 0x8;
		public static readonly long nEffectFilterSpeed = 0x10;
		public static readonly long nEffectFilterGreyscale = 0x20;
		public static readonly long nEffectFilterSepia = 0x40;
		public static readonly long nEffectFilterInverse = 0x80;
		public static readonly long nEffectFilterVolume = 0x100;
		public static readonly long nEffectFilterRotation = 0x200;
		public static readonly long nEffectFilterFlip = 0x400;
		
	}
	
	public class FileExtensions : BaseObject, IEnumerable<string> {
		

		[DllImport ("moviestudio_shared.dll" )]
		private static extern int moviestudio_IFileExtensions_getFileExtensionCount (IntPtr instance);// returns int
		[DllImport ("moviestudio_shared.dll" )]
		private static extern IntPtr moviestudio_IFileExtensions_getFileExtension (IntPtr instance, int nIndex);// returns IFileExtensions::FileExtensionItem
		
	internal FileExtensions(IntPtr _instance) : base(_instance) {
		}
		
		
		public int Count 
		{
			get 
			{
				// Asked of native code on every read, not cached.
				return moviestudio_IFileExtensions_getFileExtensionCount(Instance);
			}
		}
		
		public string GetFileExtension(int i) 
		{
			// A dot is put in front of the native text, so an entry "mp4" gives ".mp4".
			return "."+Peru.String.getString(moviestudio_IFileExtensions_getFileExtension(Instance,i));
		}

		public  IEnumerator<string> GetEnumerator ()
		{
			return new FileExtensionsEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator();
		}
		
		class FileExtensionsEnumerator : IEnumerator<string>
			{
				private int  m_nIndex;
				private FileExtensions m_extensions;
				
			
				internal FileExtensionsEnumerator(FileExtensions extensions)
				{
					m_extensions = extensions;
					// Starts before the first item, as IEnumerator requires, so MoveNext must run
					// before Current.
					m_nIndex = -1;
				}

		#region PropertiesMethods

				public string  Current 
				{
					get{ return m_extensions.GetFileExtension(m_nIndex);}
				}

				public void  Dispose ()
				{
					
				}

				object  System.Collections.IEnumerator.Current 
				{
					get {return Current;}
				}

				public bool  MoveNext ()
				{
					++m_nIndex;
					// With Count 2 the calls give index 0 true, then 1 true, then 2 false; Count
					// is read again on each call.
					return m_nIndex<m_extensions.Count;
				}

				public void  Reset ()
				{
					m_nIndex = -1;
		}
		#endregion
		
	}
	}
}
