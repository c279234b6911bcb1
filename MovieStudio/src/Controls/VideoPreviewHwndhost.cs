/*
 * Hosts a native video preview window inside a WPF layout. BuildWindowCore creates the
 * VideoPreview as a child of the given parent with the settings the constructor stored, and hands
 * back its native handle; DestroyWindowCore and DisposeInstance release it. Preview exposes the
 * current instance, which is null before the window is built and after disposal.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Common;
using Peru;
using MovieStudio.Interop.VideoPreview;
using Common.Logging;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Controls
{
   public class VideoPreviewHwndhost : HwndHost
	{
      #region Members
      /// <summary>
      /// Null until BuildWindowCore runs and again after DisposeInstance.
      /// </summary>
      private VideoPreview m_VideoPreview;
      private Peru.Uri m_EffectPrimaryUri;
      private Peru.Uri m_EffectSecondaryUri;
      private Peru.Uri m_SkinPathUri;
      private double m_fDefaultVolume;
      private bool m_bResetAudioDevices;
      #endregion

      #region Static Members
      static private readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
      #endregion

      #region Constructor
      public VideoPreviewHwndhost(double fDefaultVolume, bool bResetAudioDevices, Peru.Uri SkinPathUri, Peru.Uri EffectPrimaryUri, Peru.Uri EffectSecondaryUri)
      {
         m_VideoPreview = null;
         m_fDefaultVolume = fDefaultVolume;
         m_bResetAudioDevices = bResetAudioDevices;
         m_EffectPrimaryUri = EffectPrimaryUri;
         m_EffectSecondaryUri = EffectSecondaryUri;
         m_SkinPathUri = SkinPathUri;
      }

      #endregion

      #region <HwndHost>
      protected override HandleRef BuildWindowCore(HandleRef hwndParent)
      {
         // Disposes any earlier preview first, so rebuilding the window does not leave the old
         // instance alive.
         DisposeInstance();

         m_VideoPreview = new VideoPreview(hwndParent.Handle, m_fDefaultVolume, m_bResetAudioDevices, m_SkinPathUri, m_EffectPrimaryUri, m_EffectSecondaryUri);

         // A zero handle means the native window was not created; throwing keeps HwndHost from
         // hosting an invalid handle.
         if (m_VideoPreview.NativeHandle == IntPtr.Zero)
            throw new System.InvalidOperationException("could not create preview window");

         return new HandleRef(this, m_VideoPreview.NativeHandle);
      }

      protected override void DestroyWindowCore(HandleRef hwnd)
      {
         DisposeInstance();
      }
      #endregion

      #region Public Functions
      /// <summary>
      /// Can be called more than once, since a null preview is skipped. Errors from Dispose are
      /// logged and not rethrown, and the reference is cleared either way.
      /// </summary>
      public void DisposeInstance()
      {
         if (m_VideoPreview != null)
         {
            try
            {
               m_VideoPreview.Dispose();
            }
            catch (System.Exception e)
            {
               log.Warning("VideoPreviewHwndhost: Error on preview.DisposeInstance()");
               log.Exception(e);
            }
         }
         m_VideoPreview = null;
      }
      #endregion

      #region Public Properties

      public VideoPreview Preview
      {
         get
         {
            return m_VideoPreview;
         }

      }
      #endregion

   }
}
