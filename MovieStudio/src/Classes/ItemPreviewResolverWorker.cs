/*
 * Unit of preview work performed by doWork, carrying a settable Aborted flag.
 */
namespace MovieStudio.Classes
{
   using System.Windows;

   public interface ItemPreviewResolverWorker
   {
      bool Aborted { get; set; }
      void doWork();
   }
}
