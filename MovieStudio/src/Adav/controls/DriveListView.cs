/*
 * Keeps a WPF ListView filled with one CustomDrive entry per ADAV drive path and mirrors the
 * user's selection into BurningData.SelectedDrive. FillDrivesList walks the library's drives by
 * index and reuses an entry whose path is already listed. It selects the previously chosen drive,
 * or else the first one, and asks each entry to reload, with a true flag for the selected one.
 * While the native drive-change callback is active, notifications are matched to entries by path
 * and either mark them loading or reload them. checkDrive and driveOkCheck apply AdavHandler's
 * disc rules for the current DVD or Blu-ray project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;

using MovieStudio.Adav.classes;

using MovieStudio.Interop;

using Common.Logging.Interfaces;
using Common.Logging.Classes;

using Adav2.Interop;

using Ash_Lang2.Interop;
using MovieStudio.Dialogs;

using Peru;

namespace MovieStudio.Adav.controls
{
    public class DriveListView
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Passes changes of the drive collection on to outside listeners.
        /// </summary>
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

        private System.Windows.Controls.ListView m_ListView;

        /// <summary>
        /// Set by UpdateDrives and decides which medium list checkDrive uses; it stays false,
        /// meaning Blu-ray, until then.
        /// </summary>
        private bool m_bIsDvdProject;

        private ObservableCollection<CustomDrive> m_listViewItems = new ObservableCollection<CustomDrive>();
        private BurningData m_data;
        private Adav2.Interop.ADAV.DriveChangedCallback _driveChangedCallback = null;

        public DriveListView(System.Windows.Controls.ListView listView, BurningData data)
        {
            m_bIsDvdProject = false;

            m_data = data;

            this.m_ListView = listView;

            this.m_ListView.ItemsSource = m_listViewItems;
            m_listViewItems.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(listViewItems_CollectionChanged);

            // The handlers are registered with handledEventsToo set to true, so they run even when
            // another handler has already marked the selection event handled.
            m_ListView.AddHandler(ListViewItem.SelectedEvent, new RoutedEventHandler(ListViewItemSelected), true);
            m_ListView.AddHandler(ListViewItem.UnselectedEvent, new RoutedEventHandler(ListViewItemUnSelected), true);

            InitInitial();
        }

        ~DriveListView()
        {
            m_listViewItems = null;
        }

        #region Public
        public bool IsDvdProject
        {
            get
            {
                return m_bIsDvdProject;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return m_listViewItems.Count == 0;
            }
        }

        private void DriveChangedCallbackFunc(IntPtr adavDrive, Adav2.Interop.ADAV.DriveChangeStatus nStatus)
        {
            UpdateDrive(adavDrive, nStatus);
        }

        /// <summary>
        /// Turning notifications on passes this instance's handler to ADAV; turning them off passes
        /// null.
        /// </summary>
        public void SetDriveChangedCallbackActive(bool bActive)
        {
            if (bActive)
            {
                DriveChangedCallback = DriveChangedCallbackFunc;
            }
            else
            {
                DriveChangedCallback = null;
            }
        }

        public Adav2.Interop.ADAV.DriveChangedCallback DriveChangedCallback
        {
            get
            {
                return _driveChangedCallback;
            }
            protected set
            {
                // Delegates compare equal when they wrap the same method on the same target, so
                // enabling twice in a row does not register again, even though a new delegate is
                // created each time.
                if (_driveChangedCallback == value) { return; }

                // The field changes only when ADAV accepts the new callback, so it matches what
                // the library last accepted and keeps a managed reference to the delegate handed
                // to it.
                if (Adav2.Interop.ADAV.SetDriveChangedCallback(value))
                {
                    _driveChangedCallback = value;
                }
            }
        }
        #endregion

        void listViewItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                CollectionChanged(sender, e);
        }

        #region Protected, Private
        protected void InitInitial()
        {
        }

        private void previewItem_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                var item = sender as classes.CustomDrive;

                if (item.IsSelected)
                {
                    if (!m_ListView.SelectedItems.Contains(item))
                    {
                        m_ListView.SelectedItems.Add(item);
                        if (CollectionChanged != null)
                            CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
                    }
                }
                else
                {
                    m_ListView.SelectedItems.Remove(item);
                    if (CollectionChanged != null)
                        CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
                }
            }
        }

        private void ListViewItemSelected(object sender, RoutedEventArgs e)
        {
            // Selection events bubble up from the item containers, and the drive is the
            // container's content.
            ListViewItem lvItem = e.OriginalSource as ListViewItem;
            if (lvItem != null)
            {
                classes.CustomDrive adavDriveContent = lvItem.Content as classes.CustomDrive;
                if (adavDriveContent != null)
                {
                    // The shared data follows the list's selection. Unselecting an item does not
                    // clear SelectedDrive; it only clears that item's flag.
                    m_data.SelectedDrive = adavDriveContent;
                    adavDriveContent.IsSelected = true;
                }

            }
        }

        private void ListViewItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListViewItem lvItem = e.OriginalSource as ListViewItem;
            if (lvItem != null)
            {
                classes.CustomDrive adavDriveContent = lvItem.Content as classes.CustomDrive;
                if (adavDriveContent != null)
                {
                    adavDriveContent.IsSelected = false;
                }
            }
        }

        public void UpdateDrives(bool bIsDvdProject)
        {
            m_bIsDvdProject = bIsDvdProject;

            // A rescan is requested only while the library is not yet initialized, and
            // AdavHandler.UpdateDrives initializes it first. Once the library is initialized, its
            // existing drive set is listed without rescanning.
            if (!AdavHandler.Instance.IsInitialized)
                AdavHandler.Instance.UpdateDrives();

            FillDrivesList();
        }

        public classes.CustomDrive GetAdavDriveByPath(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
                return null;

            foreach (classes.CustomDrive adavDrive in m_listViewItems)
            {
                if (adavDrive.Path == sPath)
                    return adavDrive;
            }

            return null;
        }

        public void UpdateDrive(IntPtr ADAVDrive, Adav2.Interop.ADAV.DriveChangeStatus nStatus)
        {
            // The wrapper around the native handle is disposed at the end of the block. Only its
            // path is used to find the listed entry, and notifications for paths that are not
            // listed are ignored.
            using (var drive = new Adav2.Interop.Drive(ADAVDrive))
            {
                classes.CustomDrive adavDrive = GetAdavDriveByPath(drive.Path);
                if (adavDrive != null)
                {
                    // DRIVECHANGE marks the entry busy, which makes CanLeavePage refuse to
                    // advance; every other status reloads the entry with the true flag.
                    if (nStatus == Adav2.Interop.ADAV.DriveChangeStatus.DRIVECHANGE)
                    {
                        adavDrive.IsLoading = true;
                    }
                    else
                    {
                        adavDrive.TriggerReload(true);
                    }
                }
            }
        }

        private void FillDrivesList()
        {            
            try
            {
                int driveCount = (int)ADAV.DriveCount;

                string sSelectedDrivePath = null;

                // An existing choice is kept across refills by remembering its path; otherwise the
                // first drive the library reports is preselected.
                if (m_data.SelectedDrive != null)
                {
                    sSelectedDrivePath = m_data.SelectedDrive.Path;
                }
                else if (driveCount > 0)
                {
                    // Pre-Select first drive
                    try
                    {
                        using (Drive d = ADAV.GetDrive(0))
                        {
                            sSelectedDrivePath = d.Path;
                        }
                    }
                    catch (Adav2.Interop.ADAVException e)
                    {
                        log.Info("OnEntered: Error while preselecting first adav drive");
                        log.Exception(e);
                        log.Error(ADAV.LogText);
                    }                    
                }

               log.Info("Updating drive list");
               for (var i = 0; i < driveCount; ++i)
                {
                    Drive d = null;

                    try
                    {
                        d = ADAV.GetDrive(i);

                        log.Info("Drive " + d.ToString());

                        var adavDrive = GetAdavDriveByPath(d.Path);
                        // Entries are matched by path, so a refill after re-entering the page
                        // reuses the existing objects. A new entry gets driveOkCheck to judge its
                        // disc.
                        if (adavDrive == null)
                        {                            
                            adavDrive = new classes.CustomDrive(d, driveOkCheck, true);                      

                            m_listViewItems.Add(adavDrive);
                        }
                        // The entry no longer needs the drive wrapper here; setting d to null
                        // keeps the finally block from disposing it a second time.
                        d.Dispose();
                        d = null;

                        if (sSelectedDrivePath != null && adavDrive.Path == sSelectedDrivePath)
                        {
                            // Example: with two drives and no earlier selection, drive 0's path is
                            // remembered above, so drive 0 is selected and reloaded with true,
                            // while drive 1 reloads with false.
                            adavDrive.IsSelected = true;
                            if (m_data.SelectedDrive != adavDrive)
                                m_data.SelectedDrive = adavDrive;

                            Debug.WriteLine("-> DriveSelectionPage: Drive reload (" + adavDrive.Path + ") @ OnEntered");
                            adavDrive.TriggerReload(true);
                        }
                        else
                        {
                            adavDrive.TriggerReload(false);
                        }
                    }
                    
                    catch (Adav2.Interop.ADAVException e)
                    {
                        // An error for one drive is logged and the loop moves on, so one faulty
                        // drive does not hide the others.
                        log.Info("OnEntered: Error while updating drive list entry");
                        log.Exception(e);
                        log.Error(ADAV.LogText);
                    }
                    catch (System.Exception e)
                    {
                        log.Info("OnEntered: Error while updating drive list entry");
                        log.Exception(e);                        
                    }
                    finally
                    {
                        if (d != null) {
                            d.Dispose();
                        }
                        d = null;
                    }

                }

                // If no entry was selected, for example because the preselection lookup failed,
                // the first listed item is selected.
                if (m_ListView.SelectedIndex == -1 && m_ListView.HasItems) m_ListView.SelectedIndex = 0;

                log.Info("Updating drive list -> end");

                // Offered only when no drives were found and extended search is still off.
                // Answering Yes stores 1 under the same key that AdavHandler.Init reads, so the
                // setting applies at the next library initialization, as the restart notice in the
                // message says.
                if (driveCount == 0 && MainWindow.Instance.LoadInt(Classes.GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 0) == 0)
                {
                    string sMessage = Lang._("MovieStudio.DriveSelectionPage.Message.NoDriveFound.Text", "No drives were found. Activate extended drive search?\nThis setting will require a restart.").Replace("%APPNAME%", Codeman.ApplicationName);
                    string sCaption = Lang._("MovieStudio.DriveSelectionPage.Message.NoDriveFound.Caption", "No drives were found");
                    if (MessageDialog.Show(sMessage, sCaption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        MainWindow.Instance.StoreInt(Classes.GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 1);
                        log.Info("-> Enabled extended search");
                    }
                }
            }
            catch (System.Exception e)
            {
                log.Exception(e);
            }
        }
        #endregion

        public AdavHandler.DriveCheckErrors checkDrive(classes.CustomDrive drive, out bool bHasToEraseDisc)
        {
            bHasToEraseDisc = false;

            // Null entries and entries without a disc are rejected before the drive's disc is
            // inspected.
            if ((drive == null) || (!drive.HasDisc))
            {
                return AdavHandler.DriveCheckErrors.NoDisc;
            }

            // checkIsWritableDisc examines the underlying ADAV drive using the project type set by
            // UpdateDrives.
            return AdavHandler.checkIsWritableDisc(drive.BaseDrive, m_bIsDvdProject, out bHasToEraseDisc);
        }

        public bool driveOkCheck(Object driveToCheck)
        {
            // Any argument that is not a CustomDrive becomes null and so fails as NoDisc.
            classes.CustomDrive drive = driveToCheck as CustomDrive;
            
            bool bHasToEraseDisc = false;
            return (checkDrive(drive, out bHasToEraseDisc) == AdavHandler.DriveCheckErrors.None);
        }
    }
}
