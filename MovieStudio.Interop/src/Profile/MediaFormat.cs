/*
 * Wraps one native media format entry and reads its type, subtype, text ids, texts and icon name
 * through direct native calls. Its profiles form an indexed list, walked either with ProfileCount
 * and GetProfile or with foreach through the nested enumerator, which fetches each profile on
 * demand. Equality and hashing go by content (TextId, type and subtype), so wrappers around
 * different pointers for the same format compare equal. TranslatedText resolves the display name
 * through the language manager when a text id is present.
 */
#region Imports
using System.Runtime.InteropServices;

using Peru;
#endregion
namespace MovieStudio.Interop.Profile
{
	/// <summary>
	/// .Net implementation of the MediaFormat class
	/// </summary>
	public class MediaFormat : BaseObject, System.Collections.Generic.IEnumerable<Profile>
	{
		#region DLL import
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern MediaFormat.MediaFormatTypeEnum moviestudio_amf2_profile_IMediaFormat_getType(System.IntPtr pInstance);
		/// <summary>
		/// The parameter name is marshalled as a UTF-16 wide string. A zero pointer coming back is
		/// what GetParamter turns into null.
		/// </summary>
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getParameter(System.IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)]System.String pParameterName);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern MediaFormat.MediaFormatSubTypeEnum moviestudio_amf2_profile_IMediaFormat_getSubType(System.IntPtr pInstance);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getLocalizedSubType(System.IntPtr pInstance);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getTextId(System.IntPtr pInstance);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getText(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getDescriptionTextId(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getDescriptionText(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_profile_IMediaFormat_getProfileCount(System.IntPtr pInstance);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getProfile(System.IntPtr pInstance, int nIndex);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormat_getIconName(System.IntPtr pInstance);
		#endregion
		#region Construction
		internal MediaFormat(System.IntPtr _instance)
            : base(_instance) { }
		#endregion

		#region Nested types
		/// <summary>
		/// Subtype numbers are marshalled straight from the native return, so they must stay in
		/// step with the native values.
		/// </summary>
		public enum MediaFormatSubTypeEnum
		{
			msf_unknown = 0,
			msf_fileexport = 1,
			msf_portalupload = 2,
			msf_burnDVD = 3,
			msf_burnBluray = 4,
			msf_device = 5,
			msf_audiofileexport = 6,
            msf_gaming = 7
        }
        #endregion
        #region Nested types
        /// <summary>
        /// Marshalled directly from the native int, so every number must keep matching its native
        /// value. A native value with no member here arrives as an unnamed enum value.
        /// </summary>
        public enum MediaFormatTypeEnum
        {
            mf_unknown = 0,
            mf_avi = 1,
            mf_mpeg = 2,
            mf_mpeg2 = 3,
            mf_dvd = 4,
            mf_wmv = 5,
            mf_m2ts = 6,
            mf_webm = 7,

            //audio only formats
            mf_mp3 = 8,
            mf_flac = 9,
            mf_opus = 10,
            mf_wav = 11,
            mf_ape = 12,
            mf_aac = 13
        }
        #endregion

		#region Public Properties
		public MediaFormatTypeEnum MediaFormatType
		{
			get
			{
				return moviestudio_amf2_profile_IMediaFormat_getType(Instance);
			}
		}
		
		
		public MediaFormatSubTypeEnum MediaFormatSubType
		{
			get
			{
				return moviestudio_amf2_profile_IMediaFormat_getSubType(Instance);
			}
		}
		
		
		public System.String LocalizedMediaFormatSubType
		{
			get
			{
				return String.getString(moviestudio_amf2_profile_IMediaFormat_getLocalizedSubType(Instance));
			}
		}


		public System.String TextId
		{
			get
			{
				return String.getString(moviestudio_amf2_profile_IMediaFormat_getTextId(Instance));
			}
		}
		
		
		public System.String Text
		{
			get
			{
				return String.getString(moviestudio_amf2_profile_IMediaFormat_getText(Instance));
			}
		}
		
		
		public System.String IconName
		{
			get
			{
				return String.getString(moviestudio_amf2_profile_IMediaFormat_getIconName(Instance));
			}
		}


        public System.String DescriptionTextId
        {
            get
            {
                return String.getString(moviestudio_amf2_profile_IMediaFormat_getDescriptionTextId(Instance));
            }
        }
   
        public System.String DescriptionText
        {
            get
            {
                return String.getString(moviestudio_amf2_profile_IMediaFormat_getDescriptionText(Instance));
            }
        }

        public int ProfileCount
		{
			get
			{
				return moviestudio_amf2_profile_IMediaFormat_getProfileCount(Instance);
			}
		}

		/// <summary>
		/// Wraps whatever pointer comes back, with no zero or range check. Each call creates a new
		/// Profile wrapper, so two calls for the same index give distinct objects.
		/// </summary>
		public Profile GetProfile(int nIndex)
		{
			return new Profile(moviestudio_amf2_profile_IMediaFormat_getProfile(Instance, nIndex));
		}
		#endregion
        
        /// <summary>
        /// Cached hash, where 0 means not yet computed. If the computed hash is itself 0, it is
        /// recomputed on every call, which gives the same value but repeats the native reads.
        /// </summary>
        protected int nHashCode;
        public override int GetHashCode()
        {
            if (nHashCode == 0)
            {
                // Uses the same three fields that Equals compares, so equal objects hash alike.
                // For example, TextId "fmt" with mf_mp3 and msf_audiofileexport hashes the string
                // "fmtmf_mp3msf_audiofileexport". Because the value is kept after first use, the
                // fields must not change while the wrapper lives.
                System.String hashString = this.TextId + this.MediaFormatType.ToString() + MediaFormatSubType.ToString();
                nHashCode = hashString.GetHashCode();
            }
            return nHashCode;
        }
		
		
		/// <summary>
		/// Returns null when the native side yields a zero pointer, so a missing parameter can be
		/// told apart from any string result.
		/// </summary>
		public System.String GetParamter(System.String sName)
		{
			System.IntPtr ptr = moviestudio_amf2_profile_IMediaFormat_getParameter(Instance,sName);
			if (ptr == System.IntPtr.Zero) return null;
			return String.getString(ptr);
		}


		
        // overridden to compare the content of two mediaformat objects, not only the reference
        public override bool Equals(object obj)
        {
            // Requires the runtime type to be exactly MediaFormat, so a subclass instance never
            // equals one even when the fields match. Each field is read from native code on both
            // sides, which costs up to six calls because && stops early on a mismatch.
            return obj != null && obj.GetType().Equals(typeof(MediaFormat)) ? TextId.Equals((obj as MediaFormat).TextId) && MediaFormatType.Equals((obj as MediaFormat).MediaFormatType) && MediaFormatSubType.Equals((obj as MediaFormat).MediaFormatSubType) : false;
        }
        
		
        public System.String TranslatedText
        {
            get
            {
                // An empty text id leaves nothing to look up, so the raw Text is returned.
                // Otherwise both the id and Text are passed to AshLangManager.GetLocalString.
                if (TextId.Length == 0)
                    return Text;
                return Ash_Lang2.AshLangManager.GetLocalString(TextId, Text);
            }
        }
		
		
		
        #region IEnumerable<Profile> Members
		
        /// <summary>
        /// Walks profiles by index, starting at -1 so that the first MoveNext lands on index 0.
        /// </summary>
        private class MediaFormatProfileEnumerator : System.Collections.Generic.IEnumerator<Profile>
        {
            private MediaFormat m_parent;
            private int m_nIndex;

            public MediaFormatProfileEnumerator(MediaFormat parent)
            {
                m_parent = parent;
                m_nIndex = -1;
            }
			
            public Profile Current
            {
                // Calls GetProfile on every read, so reading Current twice yields two separate
                // wrappers for the same profile.
                get { return m_parent.GetProfile(m_nIndex); }
            }

            /// <summary>
            /// Nothing to release, because the enumerator holds only the parent reference and an
            /// index.
            /// </summary>
            public void Dispose()
            {
            }

            System.Object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                m_nIndex++;
                // ProfileCount is re-read from native code on every step. For example, with 2
                // profiles, MoveNext returns true for indexes 0 and 1 and false at 2.
                return m_nIndex < m_parent.ProfileCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

        public System.Collections.Generic.IEnumerator<Profile> GetEnumerator()
        {
            return new MediaFormatProfileEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
