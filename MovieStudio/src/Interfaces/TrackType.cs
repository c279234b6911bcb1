namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Kind of a timeline sub-track, listed in the order the tracks are stacked.
   /// </summary>
   public enum TrackType
   {
      VideoPicture,
      Transition,
      VideoEffects,
      AnimatedOverlay,
      TextOverlays,
      Music
   }
}
