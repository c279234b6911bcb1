namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// What a timeline item's context menu currently holds.
    /// </summary>
    public enum ContextMenuState
    {
        cms_Nothing,
        cms_Item
    }
}
