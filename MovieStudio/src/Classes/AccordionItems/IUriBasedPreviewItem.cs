/*
 * Preview item tied to a replaceable Uri, with a duration, an explicit initialization call, and an
 * error flag with its message.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using Peru;
   using System.ComponentModel;

   public interface IUriBasedPreviewItem : IPreviewItem, INotifyPropertyChanged
   {
      Uri Uri { get; set; }
      double Duration { get; }

      void EnsureItemInitialized ();
      bool Error { get; }
      string ErrorMessage { get; }
   }
}
