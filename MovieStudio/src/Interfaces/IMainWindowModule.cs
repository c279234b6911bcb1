namespace MovieStudio.Interfaces
{
   using MovieStudio.Classes;
   using MovieStudio.Interop.ItemData;
   using Peru;
   using System.Collections.Generic;
   using System.Windows.Media;

   /// <summary>
   /// Contract for one editing module in the main window: project load and save, command handling
   /// and cleanup.
   /// </summary>
   public interface IMainWindowModule
   {
      /// <summary>
      /// Returns whether running work could be stopped before the module is switched or closed.
      /// </summary>
      bool AbortRunningProcesses ();
      void LoadProject (List<ItemData> aItemDatas, ValueStore valueStore);
      /// <summary>
      /// The module hands its items and stored values back to the caller to be saved.
      /// </summary>
      void SaveProject (out List<ItemData> aItemDatas, ValueStore valueStore, ProjectSaveType projectSaveType);
      void HandleMainCommand (MainCommands command);

      bool HasUnsavedChanges ();
      ImageSource CurrentModuleImageSource { get; }
      string CurrentHelpTopic { get; }

      void CleanUp ();
   }

   /// <summary>
   /// Why a project is saved or loaded; MainWindow picks the target file and the stored key from it.
   /// </summary>
   public enum ProjectSaveType
   {
      st_InitiatedByUser,
      st_AutoStore,
      st_LastProjectStore,
      st_SwitchToExpertMode
   }
}
