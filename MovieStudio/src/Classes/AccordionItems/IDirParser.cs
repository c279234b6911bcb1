/*
 * Contract for a disposable folder parser that reports to one listener and keeps one current
 * folder Uri.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using Peru;
   using System;

   public interface IDirParser : IDisposable
   {
      void ParserInitInitial ();
      void SetListener (IDirParserListener listener);
      bool SetCurrentFolderUri (Peru.Uri folder);
      Peru.Uri GetCurrentFolderUri ();
   }
}
