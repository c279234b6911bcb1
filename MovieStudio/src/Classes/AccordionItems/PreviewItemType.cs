namespace MovieStudio.Classes.AccordionItems
{
   /// <summary>
   /// Kind of a library preview item, as reported by its getItemType property.
   /// </summary>
   public enum PreviewItemType
   {
      pit_unknown,
      pit_video,
      pit_picture,
      pit_audio,
      pit_effect,
      pit_videoeffect,
      pit_ovelay,
      pit_thememain,
      pit_themesub
   }
}
