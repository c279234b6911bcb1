/*
 * Timeline panel that can zoom in, zoom out and zoom to fit, exposes its Scale and raises
 * OnZoomChanged.
 */
namespace MovieStudio.Interfaces
{
   using MovieStudio.TimelinePanel.Events;
   using System;

   internal interface IZoomableTimelinePanel : ITimelinePanel, ICursorHandlingProvider
   {
      event EventHandler<ZoomChangedEventArgs> OnZoomChanged;
      double Scale { get; }

      void ZoomFit();
      void ZoomMinus();
      void ZoomPlus();
   }
}
