/*
 * Wraps a native menu layer theme object from moviestudio_shared.dll: its page title, next and
 * previous button texts, theme address, an overlay flag and video items stored by index. Strings
 * go in as UTF-16 and come back as pointers that Peru.String.getString reads. Video items travel
 * as raw pointers wrapped in MenuLayerThemeItemDataVideoItem. The setters write straight into the
 * native object and raise no change notification.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.ItemData {
		public class MenuLayerThemeItemData : ItemData {

			/// <summary>
			/// LPWStr passes the C# string as a null-terminated UTF-16 pointer for the length of
			/// the call.
			/// </summary>
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setPageTitle (IntPtr pInstance,[MarshalAs(UnmanagedType.LPWStr)] string sTitle); 
				
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CMenuLayerThemeItemData_getPageTitle (IntPtr pInstance); 
				// returns string
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setNextButtonText (IntPtr pInstance,[MarshalAs(UnmanagedType.LPWStr)] string sNextButtonText); 
				
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CMenuLayerThemeItemData_getNextButtonText (IntPtr pInstance); 
				// returns string
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setPrevButtonText (IntPtr pInstance,[MarshalAs(UnmanagedType.LPWStr)] string sPrevButtonText); 
				
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CMenuLayerThemeItemData_getPrevButtonText (IntPtr pInstance); 
				// returns string
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setThemeURI (IntPtr pInstance,[MarshalAs(UnmanagedType.LPWStr)] string sURI); 
				
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CMenuLayerThemeItemData_getThemeURI (IntPtr pInstance); 
				// returns CUri*
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setRenderOverlays (IntPtr pInstance,Constants.MovieStudioBool bValue); 
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern Constants.MovieStudioBool moviestudio_CMenuLayerThemeItemData_isRenderOverlays (IntPtr pInstance); 
				// returns MovieStudioBool
			[DllImport ("moviestudio_shared.dll" )]
			private static extern void moviestudio_CMenuLayerThemeItemData_setVideoForIndex (IntPtr pInstance,int nIndex,IntPtr pVideoItem); 
				// returns void
			[DllImport ("moviestudio_shared.dll" )]
			private static extern IntPtr moviestudio_CMenuLayerThemeItemData_getVideoitemFormIndex (IntPtr pInstance,int nIndex); 
				// returns CMenuLayerThemeItemDataVideoItem

			
			

			

			
				/** Default constructor to create an XmlSerializable.
				 *
				 *  Constructs the C++ class and stores it in instance.
				 */
			public MenuLayerThemeItemData() : base(IntPtr.Zero) {
				// The base gets IntPtr.Zero; instance receives the created native object
				// afterwards.
				instance = XmlSerializable.createNativeClass("CMenulayerThemeItemData");
			}
			
			
				/// <summary>
				/// Each string property reads and writes the native object directly; nothing is
				/// cached here.
				/// </summary>
				public string PageTitle 
			{
					get { 
					// The native call returns a pointer, and getString turns it into a managed
					// string.
					return Peru.String.getString(moviestudio_CMenuLayerThemeItemData_getPageTitle(Instance)) ;
				}
					set { 
					moviestudio_CMenuLayerThemeItemData_setPageTitle(Instance,value);
				}
			}
			
				public string NextButtonText 
			{
					get { 
					return Peru.String.getString(moviestudio_CMenuLayerThemeItemData_getNextButtonText(Instance)) ;
				}
					set { 
					moviestudio_CMenuLayerThemeItemData_setNextButtonText(Instance,value);
				}
			}
			
				public string PrevButtonText 
			{
					get { 
					return Peru.String.getString(moviestudio_CMenuLayerThemeItemData_getPrevButtonText(Instance)) ;
				}
					set { 
					moviestudio_CMenuLayerThemeItemData_setPrevButtonText(Instance,value);
				}
			}
			
				public Peru.Uri ThemeURI 
			{
					get { 
					// The native text is wrapped in a new Peru.Uri on each read.
					return new Peru.Uri(Peru.String.getString(moviestudio_CMenuLayerThemeItemData_getThemeURI(Instance)));
				}
					set { 
					// A null Uri is sent as an empty string rather than as null.
					moviestudio_CMenuLayerThemeItemData_setThemeURI(Instance,value != null ? value.ToString() : "");
				}
			}
			
				public bool IsRenderOverlays 
			{
					get { 
					return Constants.Converter.Convert(moviestudio_CMenuLayerThemeItemData_isRenderOverlays(Instance));// Convert from native call to native type.
				}
					set { 
					moviestudio_CMenuLayerThemeItemData_setRenderOverlays(Instance,Constants.Converter.Convert(value));// Convert from native type to native call.
				}
			}
			

				public MenuLayerThemeItemDataVideoItem GetVideoItemForIndex(int nIndex)
					
					{
					IntPtr vid = moviestudio_CMenuLayerThemeItemData_getVideoitemFormIndex(Instance,nIndex);
					// A null native pointer means there is no video item at this index, so the
					// method gives null rather than a wrapper.
					if (vid == IntPtr.Zero) return null;
					// Each call builds a new wrapper, so two calls for the same index give two
					// distinct objects around one pointer.
					return new MenuLayerThemeItemDataVideoItem(vid);
					}
					
					
				/// <summary>
				/// Only the item's pointer is passed, so videoItem must not be null, since its
				/// Instance is read.
				/// </summary>
				public void SetVideoItemForIndex(int nIndex,MenuLayerThemeItemDataVideoItem videoItem)
					
				{ moviestudio_CMenuLayerThemeItemData_setVideoForIndex(Instance,nIndex,videoItem.Instance); }
				
			
			}

		/// <summary>
		/// Wraps a native video item of a menu layer; callers only hand its pointer back.
		/// </summary>
		public class MenuLayerThemeItemDataVideoItem : BaseObject {
			/// <summary>
			/// Holds only the native pointer and adds nothing to BaseObject.
			/// </summary>
			public MenuLayerThemeItemDataVideoItem(IntPtr _instance) : base(_instance) { }
		}
}
