/*
 * Describes the vertical layout of timeline tracks: a TrackInfo holds a starting Y coordinate and
 * a list of SubTrackInfo rows. Each row derives its height from its track type plus a shared
 * spacer. Only music rows change height afterwards, switching between minimized and maximized
 * sizes through ChangeSize.
 */
using System.Collections.Generic;
using System.Windows;

using MovieStudio.Classes;

namespace MovieStudio.Interfaces
{
  public class SubTrackInfo
  {
    public TrackType m_TrackType;
    public int m_nTrackUniqueId;
    public double m_fHeight;
    public List<Rect> m_OverlayItemPositions = new List<Rect>();

    /// <summary>
    /// Height is the item height for the type plus the spacer. AnimatedOverlay shares the text
    /// overlay height, music starts minimized, and a type not listed keeps a height of 0.
    /// </summary>
    public SubTrackInfo( TrackType trackType, int nTrackUniqueId )
    {
      m_TrackType = trackType;
      m_nTrackUniqueId = nTrackUniqueId;
      switch( m_TrackType )
      {
        case TrackType.VideoPicture:
          m_fHeight = GlobalDefines.timeline_videoitem_height + GlobalDefines.timeline_spacer_height;
          break;
        case TrackType.Transition:
          m_fHeight = GlobalDefines.timeline_transitionitem_height + GlobalDefines.timeline_spacer_height;
          break;
        case TrackType.VideoEffects:
          m_fHeight = GlobalDefines.timeline_filteritem_height + GlobalDefines.timeline_spacer_height;
          break;
        case TrackType.AnimatedOverlay:
        case TrackType.TextOverlays:
          m_fHeight = GlobalDefines.timeline_textitem_height + GlobalDefines.timeline_spacer_height;
          break;
        case TrackType.Music:
          m_fHeight = GlobalDefines.timeline_musicitem_minimized_height + GlobalDefines.timeline_spacer_height;
          break;
      }
    }

    /// <summary>
    /// Has no effect on non-music rows, so callers can call it for every sub track.
    /// </summary>
    public void ChangeSize( bool bMinimize )
    {
      if( m_TrackType != TrackType.Music )
        return;
      if( bMinimize )
      {
        m_fHeight = GlobalDefines.timeline_musicitem_minimized_height + GlobalDefines.timeline_spacer_height;
      }
      else
      {
        m_fHeight = GlobalDefines.timeline_musicitem_maximized_height + GlobalDefines.timeline_spacer_height;
      }
    }
  }

  public class TrackInfo
  {
    public double m_fStartY;
    public List<SubTrackInfo> m_SubTracks = new List<SubTrackInfo>();
  }
}
