namespace MovieStudio.Classes.AccordionItems
{
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// Hands a list of URIs to its listener.
   /// </summary>
   public interface IUriListParser : IDisposable
   {
      void ParserInitInitial ();
      void SetListener (IUriListParserListener listener);
      void addUriList (List<Peru.Uri> uriList);
      void Start ();
   }
}
