/*
 * Reads, sets and moves the timeline cursor, with optional listener notification, and tests
 * whether the mouse is near it.
 */
namespace MovieStudio.Interfaces
{
   using System.Windows;

   public interface ICursorHandlingProvider
   {
      double GetCursorPosition ();
      void SetCursorPosition (double fPosition, bool bNotifyListeners);
      bool IsEditingBlocked ();
      void GotoTime (double fPosition);
      void SkipTo (SkipPositions skipPos, bool bNotifyListeners);
      /// <summary>
      /// Both overloads return a bool and write the cursor's X position into the ref argument; one
      /// takes a point over the storyboard timeline, the other an absolute screen X.
      /// </summary>
      bool IsMouseNearCursorPos (Point ptOverStoryboardTimeline, ref double fCursorXPosition);
      bool IsMouseNearCursorPos (double fAbsScreenPosX, ref double fCursorXPosition);
   }
}
