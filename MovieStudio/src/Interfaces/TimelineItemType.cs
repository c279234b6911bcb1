namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Kind of a timeline item; picks its sub-track (see InnerItemPanelEx.GetTrackTypeForItemType).
   /// </summary>
   public enum TimelineItemType
   {
      Video,
      Audio,
      Picture,
      Text,
      Transition,
      VideoEffects,
      ThemeBackground,
      ThemeMusic,
      ThemeSubtitle,
      ThemeSubtitleText
   }
}
