/*
 * Hosts a native video preview window inside WPF: when WPF asks for the child window, it creates
 * an interop VideoPreview under the given parent and returns that preview's native handle. The
 * skin and effect URIs given to the constructor are passed to every preview built here.
 * BuildWindowCore disposes any earlier preview before making a new one, and DestroyWindowCore
 * disposes the current one. The Preview property returns the live instance, which is null before
 * the window is built and after disposal.
 */
using System;
using MovieStudio.Interop.VideoPreview;
using System.Windows.Interop;
using System.Runtime.InteropServices;

using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Controls
{
    public class VideoPreviewHwndhost : HwndHost
    {
        Interop.VideoPreview.VideoPreview m_VideoPreview;
        Peru.Uri                  m_EffectBaseUri;
        Peru.Uri                  m_SkinPathUri;

        ////////////////////////////////////////////////////////////////////////////

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        ////////////////////////////////////////////////////////////////////////////
        #region Class Life Cycle (Initialisation and Destruction) 
        //////////////////////////////////////////////////////////////////////////// 

        public VideoPreviewHwndhost(Peru.Uri SkinPathUri, Peru.Uri EffectBaseUri) : base()
        {
            m_VideoPreview  = null;
            m_EffectBaseUri = EffectBaseUri;
            m_SkinPathUri   = SkinPathUri;
        }

        #endregion // Class Life Cycle (Initialisation and Destruction) 
        ////////////////////////////////////////////////////////////////////////////
        #region HwndHost methodes 
        //////////////////////////////////////////////////////////////////////////// 

        // Build window
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // If WPF builds the window again, the old preview is released here first; otherwise
            // overwriting the field would drop its only reference without disposing it.
            DisposeInstance();   // remove the old instance if available !!

            m_VideoPreview = new Interop.VideoPreview.VideoPreview(hwndParent.Handle, m_SkinPathUri, m_EffectBaseUri);

            // Tying the native handle to this host keeps the host reachable for as long as WPF
            // holds the returned handle.
            return new HandleRef(this, m_VideoPreview.NativeHandle);
        }

        // Destroy Window
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DisposeInstance();
        }

        #endregion // HwndHost methodes
        ////////////////////////////////////////////////////////////////////////////
        #region Public Functions 
        //////////////////////////////////////////////////////////////////////////// 

        public void DisposeInstance()
        {
            if (m_VideoPreview != null)
            {
                // A failing Dispose is logged and swallowed so that window teardown carries on.
                try
                {
                    m_VideoPreview.Dispose();
                }
                catch (Exception ex)
                {
                    log.Warning("VideoPreviewHwndhost: Error on preview.DisposeInstance()");
                    log.Exception(ex);                     
                }                
            }
            // The field is cleared even when Dispose threw, so a second call, or a later rebuild,
            // does nothing to the old instance.
            m_VideoPreview = null;
        }

        #endregion // Public Functions

        ////////////////////////////////////////////////////////////////////////////
        #region Properties
        ////////////////////////////////////////////////////////////////////////////

        public Interop.VideoPreview.VideoPreview Preview
        {
            get { return m_VideoPreview; }
        }

        #endregion // Properties
    }
}
