namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Converts between timeline time and screen X for a given scale; the flags choose positions
   /// relative to the visible part (scroll offset) or absolute ones.
   /// </summary>
   public interface ITimeConverter
   {
      double ScreenPosToTime (double fScreenXPos, double fScaleFactor, bool bIsRelScreenXPos = false);
      double TimeToScreenPos (double fTime, double fScaleFactor, bool bReturnAbsolutePosition = true);
   }
}
