using System;
using System.Collections.Generic;
using System.Linq;
using Peru;
using System.Collections;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ThemeXml
{
	/// <summary>
	/// One theme entry, such as an intro or outro. It exposes ordinary layers and sound layers by
	/// index, caches the wrappers in the shared child cache, and enumerates only the ordinary
	/// layers.
	/// </summary>
	public class ThemeItem : ThemeEnumerableBaseObject, IEnumerable<ThemeLayer>
	{
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItem_getTextID(IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItem_getDefaultText(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItem_getThemeItemURI(IntPtr instance);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern ThemeTypeEnum moviestudio_CThemeItem_getThemeType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern ThemePositionEnum moviestudio_CThemeItem_getThemePosition(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Double moviestudio_CThemeItem_getDefaultDuration(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeItem_getLayerCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItem_getLayer(IntPtr pInstance, int nLayer);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeItem_getSoundLayerCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItem_getSoundLayer(IntPtr pInstance, int nSoundLayer);

		#region Enum Declaration

		/// <summary>
		/// position of the theme object.
		/// </summary>
		public enum ThemePositionEnum
		{
			//! Initialization error.
			/*!
			  Initialization of the object failed, because it is not defined in the META file.
			*/
			tp_none = 0,
			//! Theme should be placed at the beginning of the video, (prelude)
			/*!
			  Placement occurs at the begining of the video before the main content.
			*/
			tp_begin = 1,
			//! Theme should be placed at the end of the video, (epilogue)
			/*!
			  Placement occurs at the end of the video after the main content.
			*/
			tp_end = 2
		}
		/// <summary>
		/// specific type of the theme.
		/// </summary>
		public enum ThemeTypeEnum
		{
			//! Initialization error.
			/*!
			  Initialization of the object failed, because it couldn't be assigned a type from META file.
			*/
			tt_unknown = 0,
			//! Background- theme. 
			/*!
			  specific type of the theme, can be fit but also change the backgound color
			*/
			tt_background = 1,
			//! Subtitle- theme. 
			/*!
			  specific type of the theme, Inserts text at the bottom. 
			*/
			tt_subtitle = 2,
			//! BackgroundMusik- theme. 
			/*!
			  specific type of the theme, Inserts Music as background for the video. 
			*/
			tt_backgroundmusic = 3
		}

		#endregion

	
        /// <summary>
        /// This creates a ThemeItem object using IntPtr object from C++ to get
        /// all the information about the object
        /// </summary>
        /// <param name="_instance">pointer to cpp object</param>
        internal ThemeItem(IntPtr _instance)
            : base(_instance)
        {

        }
		public string LocalizedName
		{
			get
			{
                // Looks up the localized string for TextID and falls back to DefaultText, so both
                // values are read from native code on each call.
                return Ash_Lang2.AshLangManager.GetLocalString(TextID, DefaultText);
			}
		}
		public string TextID
		{
			get
			{
				return Peru.String.getString( moviestudio_CThemeItem_getTextID(Instance));
			}
		}
		public string DefaultText
		{
			get
			{
                return Peru.String.getString( moviestudio_CThemeItem_getDefaultText(Instance));
			}
		}
        public ThemeTypeEnum ThemeType
        {
            get
            {
                return moviestudio_CThemeItem_getThemeType(Instance);
            }
        }
        public ThemePositionEnum ThemePosition
        {
            get
            {
                return moviestudio_CThemeItem_getThemePosition(Instance);
            }
        }

        public int ThemeLayerCount
        {
            get
            {
                return moviestudio_CThemeItem_getLayerCount(Instance);
            }
        }


        /// <summary>
        /// Layer wrappers are cached under their plain index. A zero native pointer yields null,
        /// which is not cached and is fetched again next time.
        /// </summary>
        public ThemeLayer GetThemeLayer(int nLayer)
        {
            ThemeLayer layer = getCachedChildObject(nLayer) as ThemeLayer;
            if (layer == null)
            {
                // The factory picks the text, video or plain layer subclass, so callers may
                // downcast the result.
                layer = ThemeLayerFactory.createThemeLayerInstance(moviestudio_CThemeItem_getLayer(Instance, nLayer));
                cacheChildObject(nLayer,layer);
            }
            return layer;
        }
        public int SoundLayerCount
        {
            get
            {
                return moviestudio_CThemeItem_getSoundLayerCount(Instance);
            }
        }

        /// <summary>
        /// Sound layers share the cache with ordinary layers. For example, sound layer 2 is stored
        /// under 0x40000002 and so never collides with layer 2. This assumes layer indices stay
        /// below 0x40000000.
        /// </summary>
        public ThemeSoundLayer GetThemeSoundLayer(int nSoundLayer)
        {
            int  nIndex =  0x40000000+nSoundLayer;
            ThemeSoundLayer layer = getCachedChildObject(nIndex) as ThemeSoundLayer;
            if (layer == null)
            {
                layer = ThemeLayerFactory.createThemeSoundLayerInstance(moviestudio_CThemeItem_getSoundLayer(Instance, nSoundLayer));
                cacheChildObject(nIndex,layer);
            }
            return layer;
        }
        public Peru.Uri ThemeItemURI
		{
			get
			{
                return new Peru.Uri(Peru.String.getString( moviestudio_CThemeItem_getThemeItemURI(Instance)));
			}
		}
		public double DefaultDuration
		{
			get
			{
                return moviestudio_CThemeItem_getDefaultDuration(Instance);
			}
		}

        #region IEnumerable<ThemeLayer> Members

        public IEnumerator<ThemeLayer> GetEnumerator()
        {
            return new ThemeLayerEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        
        #region ThemeLayerEnumerator

        /// <summary>
        /// Walks only the ordinary layers, not the sound layers. The count is re-read on every
        /// MoveNext, and each element comes through the cache.
        /// </summary>
        private class ThemeLayerEnumerator : IEnumerator<ThemeLayer>
        {
            private int m_nIndex = -1;
            private ThemeItem m_item = null;
            public ThemeLayerEnumerator(ThemeItem item)
            {
                m_nIndex = -1;
                m_item = item;
            }
            /// <summary>
            /// Gets the element in the collection at the current position of the enumerator.
            /// </summary>
            public ThemeLayer Current
            {
                get 
                {
                    // Valid only after MoveNext has returned true. Before that the index is -1 and
                    // goes straight to the native call.
                    return m_item.GetThemeLayer(m_nIndex);
                }
               
            }

            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                m_nIndex++;
                return m_nIndex < m_item.ThemeLayerCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

        #endregion

        



        
    }
}
