namespace MovieStudio.Classes
{
    /// <summary>
    /// How the editor shows the project: as a storyboard or as the expert timeline.
    /// </summary>
    public enum TimelineModes
    {
        TimelineMode_Storyboard,
        TimelineMode_Expert
    };
}
