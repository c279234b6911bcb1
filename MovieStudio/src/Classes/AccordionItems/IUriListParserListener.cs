namespace MovieStudio.Classes.AccordionItems
{
   using System.ComponentModel;

   /// <summary>
   /// Receives the URIs that an IUriListParser hands out.
   /// </summary>
   public interface IUriListParserListener
   {
      void ClearFileList ();
      void AddUribasedItem (Peru.Uri uri, BackgroundWorker w);
      void OnParserCompleted ();
   }
}
