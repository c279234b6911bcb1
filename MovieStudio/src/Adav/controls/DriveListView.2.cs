/*
 * Binds a WPF ListView to an observable list of drive wrappers and keeps that list in step with
 * the native drive layer. UpdateDrives asks the handler to refresh when it is not yet initialized,
 * then FillDrivesList walks every native drive by index. For each drive it adds a wrapper when the
 * path is new and reloads it. The drive matching the shared BurningData selection gets a full
 * reload. Native change notifications reach UpdateDrive through a delegate registered with
 * SetDriveChangedCallbackActive and are matched to a wrapper by path. Row selection events are
 * mirrored into the wrappers' IsSelected flags, and list changes are re-raised through
 * CollectionChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using System.ComponentModel;
using Ash_Lang2.Interop;
using Adav2.Interop;
using MovieStudio.Classes;
using MovieStudio.Dialogs;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Adav.controls
{
    public class DriveListView
    {
        // only for logging
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private ListView m_ListView;
        /// <summary>
        /// Set by each UpdateDrives call and passed on to the writable-disc check, so driveOkCheck
        /// results depend on the last value given.
        /// </summary>
        private bool m_bIsDvdProject = false;
        /// <summary>
        /// Bound as the ListView's ItemsSource. This class only adds entries and never removes
        /// them, and every lookup matches on Path.
        /// </summary>
        private ObservableCollection<Adav.classes.CustomDrive> m_listViewItems;
        /// <summary>
        /// Its SelectedDrive is read to restore the selection when the list is filled and written
        /// when the user selects a row.
        /// </summary>
        private classes.BurningData m_data;

        // first need to save as a member - otherwise the instance will get deleted and the callback isn't called anymore!
        private ADAV.DriveChangedCallback _driveChangedCallback;

        public DriveListView(ListView listView, classes.BurningData data)
        {
            m_listViewItems = new ObservableCollection<classes.CustomDrive>();
            m_bIsDvdProject = false;
            m_data = data;
            m_ListView = listView;
            m_ListView.ItemsSource = m_listViewItems;
            m_listViewItems.CollectionChanged += listViewItems_CollectionChanged;
            // Passing true for handledEventsToo delivers the rows' Selected and Unselected routed
            // events here even after something else has marked them handled.
            m_ListView.AddHandler(ListBoxItem.SelectedEvent, new RoutedEventHandler(ListViewItemSelected), true);
            m_ListView.AddHandler(ListBoxItem.UnselectedEvent, new RoutedEventHandler(ListViewItemUnSelected), true);
            InitInitial();
        }

        ~DriveListView()
        {
            m_listViewItems = null;
        }

        #region Private Functions

        /// <summary>
        /// used to call the callback to c#
        /// </summary>
        /// <param name="adavDrive"></param>
        /// <param name="nStatus"></param>
        private void DriveChangedCallbackFunc(IntPtr adavDrive, ADAV.DriveChangeStatus nStatus)
        {
            UpdateDrive(adavDrive, nStatus);
        }

        #endregion

        #region Properties 

        #region public

        public bool IsDvdProject
        {
            get { return m_bIsDvdProject; }
        }

        /// <summary>
        /// True before the first fill and whenever no native drive could be added.
        /// </summary>
        public bool IsEmpty
        {
            get { return m_listViewItems.Count == 0; }
        }

        #region callback stuff

        /// <summary>
        /// Activating a second time builds a delegate equal to the stored one (same target and
        /// method), so the setter skips re-registering it. Deactivating hands null to ADAV.
        /// </summary>
        public void SetDriveChangedCallbackActive(bool bActive)
        {
            if (bActive == true)
            {
                this.DriveChangedCallback = new ADAV.DriveChangedCallback(this.DriveChangedCallbackFunc);
            }
            else
            {
                this.DriveChangedCallback = null;
            }
        }

        public ADAV.DriveChangedCallback DriveChangedCallback
        {
            get
            {
                return _driveChangedCallback;
            }
            protected set
            {
                // The stored delegate changes only when the value differs and ADAV accepts it. If
                // registration fails, the previous delegate stays stored and the getter keeps
                // returning it.
                if ((_driveChangedCallback != value) && ADAV.SetDriveChangedCallback(value))
                {
                    _driveChangedCallback = value;
                }
            }
        }

        #endregion // callback stuff

        #endregion // public

        #endregion // Properties


        #region INotifyCollectionChanged
        // Basically just re-fire any events from the items list.
        private void listViewItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Copying the event to a local before the null check avoids a race if another thread
            // unsubscribes between the check and the call. The sender passed on is the collection
            // itself, not this object.
            var handlers = CollectionChanged;
            if (handlers != null)
                handlers(sender, e);
        }
        #endregion

        #region internal

        protected void InitInitial()
        {
        }

        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                var item = sender as classes.CustomDrive;

                if (item.IsSelected)
                {
                    if (!m_ListView.SelectedItems.Contains(item))
                    {
                        m_ListView.SelectedItems.Add(item);
                        var handlers = CollectionChanged;
                        if (handlers != null)
                        {
                            handlers(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        }
                    }
                }
                else
                {
                    m_ListView.SelectedItems.Remove(item);
                    var handlers = CollectionChanged;
                    if (handlers != null)
                    {
                        handlers(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
            }
        }

        private void ListViewItemSelected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the row container, and its Content is the bound CustomDrive.
            ListViewItem lvi = e.OriginalSource as ListViewItem;
            if (lvi != null)
            {
                classes.CustomDrive cdrive = lvi.Content as classes.CustomDrive;
                if (cdrive != null)
                {
                    // Selecting a row makes its drive the project's drive before the wrapper is
                    // flagged as selected.
                    m_data.SelectedDrive = cdrive;
                    cdrive.IsSelected = true;
                }
            }
        }

        private void ListViewItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListViewItem lvi = e.OriginalSource as ListViewItem;
            if (lvi != null)
            {
                classes.CustomDrive cdrive = lvi.Content as classes.CustomDrive;
                if (cdrive != null)
                {
                    // Unselecting only clears the flag, so m_data.SelectedDrive keeps pointing at
                    // this drive until another row is selected.
                    cdrive.IsSelected = false;
                }
            }
        }

        public void UpdateDrives(bool bIsDvdProject)
        {
            m_bIsDvdProject = bIsDvdProject;
            // The handler's own refresh runs only when it is not initialized yet, but the list is
            // refilled from ADAV in every case.
            if (!AdavHandler.Instance.IsInitialized)
            {
                AdavHandler.Instance.UpdateDrives();
            }
            FillDrivesList();
        }

        public Adav.classes.CustomDrive GetAdavDriveByPath(string sPath)
        {
            // Null or empty paths never match anything.
            if (String.IsNullOrEmpty(sPath))
            {
                return null;
            }
            // Linear search that returns the first wrapper whose Path is exactly equal to the
            // given string (case-sensitive).
            foreach (Adav.classes.CustomDrive drive in m_listViewItems)
            {
                if (drive.Path == sPath)
                {
                    return drive;
                }
            }
            return null;
        }

        public void UpdateDrive(IntPtr ADAVDrive, ADAV.DriveChangeStatus nStatus)
        {
            // The pointer is wrapped only long enough to read its path and act on it. Drives that
            // are not already in the list are ignored.
            using (Drive drive = new Drive(ADAVDrive)) {
                classes.CustomDrive cdrive = this.GetAdavDriveByPath (drive.Path);
                if (cdrive != null) {
                    // Prepare only marks the wrapper as loading, and every other status triggers a
                    // reload with true.
                    if (nStatus == ADAV.DriveChangeStatus.Prepare) {
                        cdrive.IsLoading = true;
                    } else {
                        cdrive.TriggerReload(true);
                    }
                }
            }
        }

        private void FillDrivesList()
        {
            try
            {
                // Read once, so the loop and the no-drive prompt below both use the same count.
                var driveCount = ADAV.DriveCount;

                string path = null;
                // The drive to preselect is the current selection if there is one, otherwise the
                // first native drive. If neither is available, path stays null and no row is
                // selected by path.
                if (m_data.SelectedDrive != null) {
                    path = m_data.SelectedDrive.Path;
                } else if (driveCount > 0) {
                    try {
                        // Disposed as soon as its Path is read. A failure here only leaves path
                        // null, and the list is still filled.
                        using (Drive adavDrive = ADAV.GetDrive (0)) {
                            path = adavDrive.Path;
                        }
                    } catch (ADAVException e) {
                        log.Info ("OnEntered: Error while preselecting first adav drive");
                        log.Exception (e);
                        log.Error (ADAV.LogText);
                    }
                }

                log.Info ("Updating drive list");
                for (Int32 i = 0; i < driveCount; i++)
                {
                    // Declared outside the try so that finally can dispose it when an exception
                    // occurs before the explicit Dispose below.
                    Drive adavDrive = null;
                    try
                    {
                        adavDrive = ADAV.GetDrive(i);

                        log.Info("Drive " + adavDrive.ToString());
                        
                        // search for drive
                        Adav.classes.CustomDrive item = this.GetAdavDriveByPath(adavDrive.Path);

                        // update drive
                        if (item == null)
                        {
                            // add drive
                            item = new Adav.classes.CustomDrive(adavDrive, driveOkCheck, true);
                            // A new wrapper is built only for a path not seen before and is given
                            // driveOkCheck. Paths already listed keep their existing wrapper
                            // object.
                            m_listViewItems.Add(item);
                        }
                        // Releases the native drive once the wrapper exists. Setting it to null
                        // stops finally from disposing it a second time.
                        adavDrive.Dispose();
                        adavDrive = null;

                        // is this the current drive?
                        if (path != null && item.Path == path)
                        {
                            // The drive matching the remembered path is marked selected, stored
                            // back into the shared data if it is a different object, and reloaded
                            // with true. Every other drive is reloaded with false.
                            item.IsSelected = true;
                            if (m_data.SelectedDrive != item)
                            {
                                m_data.SelectedDrive = item;
                            }

                            // update disc
                            Peru.Debug.WriteLine("-> DriveSelectionPage: Drive reload ("+ item.Path +") @ OnEntered");
                            item.TriggerReload(true);
                        } else {
							item.TriggerReload(false);
						}
                    }
                    catch (ADAVException ex)
                    {
                        // ADAV errors also log the native layer's log text. In either catch, a
                        // failure on one drive skips only that entry and the loop continues.
                        log.Info("OnEntered: Error while updating drive list entry");
                        log.Exception(ex);
                        log.Error(ADAV.LogText);
                    }
                    catch (Exception ex)
                    {
                        log.Info("OnEntered: Error while updating drive list entry");
                        log.Exception(ex);
                    }
                    finally
                    {
						if(adavDrive != null) {
							adavDrive.Dispose ();
						}
                        adavDrive = null;
                    }
                }

                // preselect first item, if no adav drive is highlighted
                if (m_ListView.SelectedIndex == -1 && m_ListView.HasItems)
                {
					// Falls back to the first row when nothing got selected, for example when the
					// remembered path is no longer present.
					m_ListView.SelectedIndex = 0;
                }
                log.Info("Updating drive list -> end");

                // is there no drive?
                if (driveCount == 0 && MainWindow.Instance.LoadInt(GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 0) == 0)
                {
                    // The user is asked only when no drive exists and the extended-search setting
                    // is still 0. Answering Yes stores 1, so later fills no longer ask.
                    string globalFakeString = null;
                    globalFakeString = Ash_Lang2.Interop.Lang._("MovieStudio.DriveSelectionPage.Message.NoDriveFound.Text", "No drives were found. Activate extended drive search?\nYou have to restart %APPNAME% if you confirm this setting.");
                    // The %APPNAME% placeholder in the translated text is replaced with the
                    // application name.
                    var message = globalFakeString.Replace("%APPNAME%", Codeman.ApplicationName);

                    string messageBoxTitle = Ash_Lang2.Interop.Lang._("MovieStudio.DriveSelectionPage.Message.NoDriveFound.Caption", "No drives were found");

                    if (MessageBoxResult.Yes == MessageDialog.Show(message, messageBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        // update setting
                        MainWindow.Instance.StoreInt(GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 1);
                        log.Info("-> Enabled extended search");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, leaving the list in whatever state
                // the loop reached.
                log.Exception(ex);
            }
        }

        public AdavHandler.DriveCheckErrors checkDrive(Adav.classes.CustomDrive drive, out bool bHasToEraseDisc)
        {
            // Set first so the out value is also assigned on the NoDisc return.
            bHasToEraseDisc = false;

            // A null drive or one without a disc yields NoDisc without asking the handler.
            if (drive == null || !drive.HasDisc)
            {
                return AdavHandler.DriveCheckErrors.NoDisc;
            }

            // Passes the DVD flag from the last UpdateDrives call along with the wrapped native
            // drive.
            return AdavHandler.checkIsWritableDisc(drive.BaseDrive, m_bIsDvdProject, out bHasToEraseDisc);
        }

        /// <summary>
        /// Callback form of checkDrive. An argument that is not a CustomDrive becomes null and so
        /// fails as NoDisc. Only a None result counts as OK, and the erase flag is discarded.
        /// </summary>
        public bool driveOkCheck(object driveToCheck)
        {
            var cDrive = driveToCheck as Adav.classes.CustomDrive;
            Boolean bHasToEraseDisc = false;
            return (checkDrive(cDrive, out bHasToEraseDisc) == AdavHandler.DriveCheckErrors.None);
        }
        #endregion // internal
        #region Events
        /// <summary>
        /// Re-raised with the collection as sender when items change, and with this object as
        /// sender when selection is synced from an item.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion // Events
    }
}
