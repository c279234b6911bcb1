/*
 * Wraps a native transition item, either creating a new native object by class name or adopting an
 * existing handle. The URI property reads the native string, converts it and wraps it in a
 * Peru.Uri. Writing it sends the URI's text to the native object and then raises a change
 * notification. The native parameter-list entry points are private to this class.
 */
using MovieStudio.Interop;
using System;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.ItemData {
	public class TransitionItemData : ItemData {
		/// <summary>
		/// Passes IntPtr.Zero to the base, then assigns the handle returned by createNativeClass
		/// for "CTransitionItemData".
		/// </summary>
		public TransitionItemData() : base(IntPtr.Zero) {
			instance=createNativeClass("CTransitionItemData");
		}
		public TransitionItemData(IntPtr _instance) : base(_instance) {
		}

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_create", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CTransitionItemData_create();

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_getURI", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CTransitionItemData_getURI(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_setURI", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CTransitionItemData_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_getParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CTransitionItemData_getParameter(IntPtr pInstance, int i);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_getParameterCount", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CTransitionItemData_getParameterCount(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_addParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CTransitionItemData_addParameter(IntPtr pInstance, IntPtr pEffect);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CTransitionItemData_removeParameter", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CTransitionItemData_removeParameter(IntPtr pInstance, int i);

		public Peru.Uri URI {
			get {
				// Builds a new Peru.Uri on every read, so each caller gets its own object rather
				// than a cached one.
				return new Peru.Uri(Peru.String.getString(moviestudio_CTransitionItemData_getURI(Instance)));
			}
			set {
				// value.ToString() is sent as the native URI text, so a null value throws
				// NullReferenceException before the native call and no notification is raised.
				moviestudio_CTransitionItemData_setURI(Instance, value.ToString());
				firePropertyChanged("URI");
			}

		}

	}

}
