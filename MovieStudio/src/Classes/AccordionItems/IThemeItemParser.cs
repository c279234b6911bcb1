/*
 * Internal counterpart of IDirParser that takes a current ThemeXml instead of a folder and reports
 * to a theme listener.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.ThemeXml;
   using System.Windows;

   internal interface IThemeItemParser
   {
      void ParserInitInitial ();
      void SetListener (IThemeDirParserListener listener);
      bool SetCurrentThemeXml (ThemeXml theme);
   }
}
