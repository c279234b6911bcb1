namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Keeps the sub-tracks of a track in step between the item panel, its headers and its
   /// background.
   /// </summary>
   public interface ITrackSynchronizer
   {
      TrackInfo GetTrackInfo (int nTrackIndex);
      int GetCountOfAllItems ();
      SubTrackInfo CreateSubTrack (int nTrackIndex, int nTrackSubIndex, TrackType type, object sender);
      void CleanupEmptySubTracks (object sender);
   }
}
