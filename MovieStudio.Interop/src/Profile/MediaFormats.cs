/*
 * Loads a native list of media formats from a URI and exposes it as an indexed collection of
 * MediaFormat wrappers. The constructor creates the native object from the URI text. FormatCount
 * and GetFormat then read the list, and foreach uses the nested enumerator, which calls GetFormat
 * for each index as it is reached.
 */
#region Imports
using System.Runtime.InteropServices;

using Peru;
#endregion

namespace MovieStudio.Interop.Profile
{
	/// <summary>
	/// .Net implementation of the MediaFormats class
	/// </summary>
	public class MediaFormats : BaseObject, System.Collections.Generic.IEnumerable<MediaFormat>
	{
		#region DLL import
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_create([MarshalAs(UnmanagedType.LPWStr)]System.String pURI);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_profile_IMediaFormats_getFormatCount(System.IntPtr pInstance);
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr moviestudio_amf2_profile_IMediaFormats_getFormat(System.IntPtr pInstance, int nIndex);
		#endregion
		#region Construction
		/// <summary>
		/// The base gets a zero pointer, and the field is then filled from the native create call.
		/// The URI is passed as its ToString() text, marshalled as a wide string.
		/// </summary>
		public MediaFormats(Uri uri)
            : base(System.IntPtr.Zero)
		{
			instance = moviestudio_amf2_profile_create(uri.ToString());
		}
		#endregion

		#region Public Properties

		public int FormatCount
		{
			get
			{
				return moviestudio_amf2_profile_IMediaFormats_getFormatCount(Instance);
			}
		}

		/// <summary>
		/// Each call wraps the native pointer in a new MediaFormat. Because MediaFormat compares by
		/// content, wrappers from separate calls for the same index still compare equal.
		/// </summary>
		public MediaFormat GetFormat(int nIndex)
		{
			return new MediaFormat(moviestudio_amf2_profile_IMediaFormats_getFormat(Instance, nIndex));
		}

		#endregion
		
		class MediaFormatsEnumerator : System.Collections.Generic.IEnumerator<MediaFormat>
		{
			MediaFormats m_parent;
			int m_nIndex = -1;
			
			public MediaFormatsEnumerator(MediaFormats parent)
			{
				m_parent = parent;
				m_nIndex = -1;
			}
			
			public MediaFormat Current
			{
				get { return m_parent.GetFormat(m_nIndex); }
			}

			public void Dispose()
			{

			}

			System.Object System.Collections.IEnumerator.Current
			{
				get { return Current; }
			}

			/// <summary>
			/// Increments first and then compares against a freshly read FormatCount. The index
			/// starts at -1, so the first call moves to 0.
			/// </summary>
			public bool MoveNext()
			{
				m_nIndex++;
				return m_nIndex < m_parent.FormatCount;
			}

			public void Reset()
			{
				m_nIndex = -1;
			}			
		}

		#region IEnumerable<MediaFormat> Members

		public System.Collections.Generic.IEnumerator<MediaFormat> GetEnumerator()
		{
			return new MediaFormatsEnumerator(this);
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
