/*
 * Extends the basic parser listener with callbacks for adding URI, EffectXml and overlay items and
 * for file create, rename and delete events. OnParserCompleted marks the end of a parse, and the
 * add methods also receive a BackgroundWorker.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.EffectXml;
   using Peru;
   using System.ComponentModel;

   public interface IMainDirParserListener : IDirParserListener
   {
      void AddUribasedItem(Uri newUri, BackgroundWorker w);
      void OnFileDeleted(Uri uri);
      void OnFileRenamed(Uri oldUri, Uri newUri);
      void OnFileCreated(Uri newUri);
      void AddEffectXmlbasedItem(EffectXml xml, BackgroundWorker w);
      void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type);
      void OnParserCompleted();
   }
}
