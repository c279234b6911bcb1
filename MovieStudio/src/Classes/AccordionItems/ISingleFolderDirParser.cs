namespace MovieStudio.Classes.AccordionItems
{
   /// <summary>
   /// Parser that shows the contents of one folder at a time.
   /// </summary>
   public interface ISingleFolderDirParser : IDirParser
   {
   }
}
