namespace MovieStudio.Classes.AccordionItems
{
   /// <summary>
   /// A library list that cut clips can be added to.
   /// </summary>
   public interface IPreviewItemList
   {
      void createAndAddUriBasedPreviewItem (Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment);
   }
}
