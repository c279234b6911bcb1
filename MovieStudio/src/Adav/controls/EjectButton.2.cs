/*
 * A button that tries to open the tray of its bound drive and tells the user when that fails. The
 * drive arrives as a WeakReference through the DriveReference dependency property. The property's
 * change callback copies the reference into a private field, and the click handler reads that
 * field.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Ash_Lang2.Interop;
using MovieStudio.Dialogs;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace MovieStudio.Adav.controls
{
    public class EjectButton : Button
    {
		public EjectButton() {
			m_Drive = null;
			this.Click +=new RoutedEventHandler(Button_Click);
		}

		/// <summary>
		/// Mirror of DriveReference, kept current by OnDriveReferenceChanged and read on each
		/// click.
		/// </summary>
		private WeakReference m_Drive = null;

        [Category("Appearance")]
        [Description("Gets or sets the Drive Reference for commands.")]
        public WeakReference DriveReference
        {
            get { return (WeakReference)GetValue(DriveReferenceProperty); }
            set { SetValue(DriveReferenceProperty, value); }
        }

		public static readonly DependencyProperty DriveReferenceProperty =
			DependencyProperty.Register("DriveReference", typeof(WeakReference), typeof(EjectButton),
			new FrameworkPropertyMetadata(null, OnDriveReferenceChanged));

		void Button_Click(object sender, RoutedEventArgs e) {
			Boolean bOpened = false;
			// The same information message is shown in three cases: no reference is set, the drive
			// wrapper has been collected, or OpenTray returns false.
			if (m_Drive != null) {
				var cDrive = m_Drive.Target as Adav.classes.CustomDrive;
				if (cDrive != null) {
					bOpened = cDrive.OpenTray ();
				}
			}
			if (!bOpened) {
				MessageDialog.Show (Lang._ ("MovieStudio.EjectButton.Message.CanNotOpenDrive.Text", "Could not eject the disc. Maybe the drive is currently locked or used by another application."), Lang._ ("MovieStudio.MessageBox.Information", "Information"), MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		private void UpdateWeakReference(WeakReference newDrive) {
			m_Drive = newDrive;
		}

		public static void OnDriveReferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ctl = (EjectButton)d;
			var newSkin = (WeakReference)e.NewValue;
			ctl.UpdateWeakReference(newSkin);
		}
    }
}
