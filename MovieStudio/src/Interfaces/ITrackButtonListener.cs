namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Receives the minimize/maximize clicks of a track header.
   /// </summary>
   public interface ITrackButtonListener
   {
      void OnMinMaxClicked (bool bMinimize, int nTrackIndex, int nTrackUniqueId);
   }
}
