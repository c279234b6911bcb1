/*
 * A Button that tries to open the tray of the drive given through the DriveReference dependency
 * property, and shows a localized information dialog when that fails. The reference is a
 * WeakReference that the change callback copies into m_Drive, so the button does not by itself
 * keep the drive object alive. The click handler resolves the reference again on each click.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Adav.classes;
using MovieStudio.Dialogs;
using Ash_Lang2.Interop;

namespace MovieStudio.Adav.controls
{
    public class EjectButton : Button
    {
        #region DependencyProperties

        /// <summary>
        /// Gets or sets the Drive Reference for commands.
        /// </summary>
        [Description("Gets or sets the Drive Reference for commands."), Category("Appearance")]
        public System.WeakReference DriveReference
        {
            get { return (System.WeakReference)GetValue(DriveReferenceProperty); }
            set { SetValue(DriveReferenceProperty, value); }
        }


        public static readonly DependencyProperty DriveReferenceProperty = DependencyProperty.Register(
            "DriveReference",
            typeof(System.WeakReference),
            typeof(EjectButton),
            new FrameworkPropertyMetadata(null, OnDriveReferenceChanged));
        public static void OnDriveReferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var _ctrl = (EjectButton)d;

            // Copies whatever the new value is, null included, so clearing the property also
            // clears the stored reference.
            _ctrl.UpdateWeakReference((System.WeakReference)e.NewValue);
        }
        #endregion

        //constructor
        public EjectButton()
        {
            this.m_Drive = null;
            
            Click += Button_Click;
        }
        
        //EventHandler for "Click" event
        void Button_Click(object sender, RoutedEventArgs e)
        {
            
            // Stays false, which leads to the dialog, when no reference is set, when the
            // referenced object was collected or is not a CustomDrive, or when OpenTray returns
            // false.
            bool b = false;
            if (this.m_Drive != null)
            {
                var drive = m_Drive.Target as CustomDrive;
                if (drive != null)
                {
                    b = drive.OpenTray();
                }
            }

            if(!b)
            {
                MessageDialog.Show(Lang._("MovieStudio.EjectButton.Message.CanNotOpenDrive.Text", "Could not eject the disc. Maybe the drive is currently locked or used by another application."),
                    Lang._("MovieStudio.MessageBox.Information", "Information"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void UpdateWeakReference(System.WeakReference newDrive)
        {
            this.m_Drive = newDrive;
        }


        System.WeakReference m_Drive;
    }
}
