using System;
using System.Linq;
using Peru;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ThemeXml
{
	/// <summary>
	/// Read-only view of a font declared by a theme package. Both values are fetched from native
	/// code on every access.
	/// </summary>
	public class ThemeFont : BaseObject
	{
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeFont_getFontName(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeFont_getFontUri(IntPtr instance);
		/// <summary>
		/// This creates a ThemeFont object using IntPtr object from C++ to get
		/// all the information about the object
		/// </summary>
		/// <param name="_instance">pointer to cpp object</param>
        internal ThemeFont(IntPtr _instance)
            : base(_instance)
		{
            
		}

        public string Name
        {
            get
            {
                return Peru.String.getString( moviestudio_CThemeFont_getFontName(Instance));
            }
        }


        public Peru.Uri Uri
        {
            get
            {
                // A new Uri is built on every read, so comparisons between results should use
                // value equality rather than reference equality.
                return new Peru.Uri(Peru.String.getString( moviestudio_CThemeFont_getFontUri(Instance)));
            }
        }

	}
}
