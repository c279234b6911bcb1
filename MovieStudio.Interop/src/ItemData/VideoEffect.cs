/*
 * Base wrapper for native video effects, built on XmlSerializable. It can only be built from an
 * existing native handle, since it declares no parameterless constructor. It also declares private
 * entry points for the native effect's parameter list: count, indexed get, add and remove.
 */
using Peru;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
	public class VideoEffect : XmlSerializable {
		/// <summary>
		/// Adopts the given handle; subclasses such as VideoColorCorrectionEffect pass IntPtr.Zero
		/// here and assign their own native handle afterwards.
		/// </summary>
		public VideoEffect(IntPtr _instance) : base(_instance) {
		}

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffect_getParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CVideoEffect_getParameter(IntPtr instance, int i);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffect_getParameterCount", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CVideoEffect_getParameterCount(IntPtr instance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffect_addParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoEffect_addParameter(IntPtr instance, IntPtr pEffect);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffect_removeParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoEffect_removeParameter(IntPtr instance, int i);
	}
}
