/*
 * Asks native code for the bounding box of a text item at a given screen size. The private
 * constructor leaves the static method as the only entry point.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.Interop
{
	public class Utils
	{
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        

        private static extern Constants.MoviestudioCallResult moviestudio_getTextBoundingBox(
                                                                        Int32 nScreenWidth,
                                                                        Int32 nScreenHeight,
                                                                        IntPtr pTextItemData,
                                                                        ref MovieStudioRect rect);


        private Utils() { }

        public static MovieStudioRect GetTextBoundingBox(Int32 nScreenWidth,
                                                                        Int32 nScreenHeight,
                                                                        ReferenceItemData  ReferenceItemData)
        {
            // Starts with a default rect, which the native call fills through the ref parameter.
            MovieStudioRect msRect = new MovieStudioRect();

            // Passes the item's native pointer; a null ReferenceItemData throws before any native
            // call is made.
            Constants.MoviestudioCallResult result = moviestudio_getTextBoundingBox(nScreenWidth,
                                                                  nScreenHeight,
                                                                  ReferenceItemData.Instance,
                                                                  ref msRect);


            // Any result other than MOVIESTUDIO_SUCCESS throws with the result name, so no partly
            // filled rect is returned.
            if (result != Constants.MoviestudioCallResult.MOVIESTUDIO_SUCCESS)
            {
                throw new System.Exception("call to moviestudio_getTextBoundingBox failed Error: "
                    + result.ToString());
            }
            return msRect;
        }
        

	}
}
