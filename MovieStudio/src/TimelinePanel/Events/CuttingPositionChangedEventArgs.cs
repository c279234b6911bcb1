/*
 * Extends a position change with cut state: whether the cut is visible, whether a new cut is
 * possible and whether playback is possible. The position and its validity flag are passed on to
 * the base class.
 */
namespace MovieStudio.TimelinePanel.Events
{
    public class CuttingPositionChangedEventArgs : PositionChangedEventArgs
    {
        public CuttingPositionChangedEventArgs(double fPosition, bool bIsVisible, bool bNewCutIsPossible, bool bCanPlay, bool bPositionOk)
            : base(fPosition, bPositionOk)
        {
            IsCutVisible = bIsVisible;
            NewCutIsPossible = bNewCutIsPossible;
            CanPlay = bCanPlay;
        }

        public bool IsCutVisible { get; private set; }
        public bool NewCutIsPossible { get; private set; }
        public bool CanPlay { get; private set; }
    }
}
