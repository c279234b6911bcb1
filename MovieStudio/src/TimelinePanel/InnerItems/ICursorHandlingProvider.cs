namespace MovieStudio.TimelinePanel.InnerItems
{
    /// <summary>
    /// Cursor positions are relative to the item length. For example, 1.5 lies half an item past
    /// the end, and -0.25 lies a quarter item before the start.
    /// </summary>
    public interface ICursorHandlingProvider
    {
        /// <summary>
        /// The CursorPositions is between 0..1. 0=CursorAtStart, 1= CursorAtEnd, 0.5= CursorAtCentre. So a value greater 1 or less then zero defines a outer position at the item.
        /// </summary>
        double GetCursorPosition();

        /// <summary>
        /// Sets the CursorPosition.
        /// </summary>
        /// <param name="fPosition">The position value.</param>
        /// <param name="bNotifyListeners">true means that the NotifyHandler of the Cursorhandler convert should be called.</param>
        void SetCursorPosition(double fPosition, bool bNotifyListeners);

        /// <summary>
        /// Is the converter is handling a carde that triggers a Visual-Editing of the card? Then return here true
        /// </summary>
        bool IsEditingBlocked();
    }
}
