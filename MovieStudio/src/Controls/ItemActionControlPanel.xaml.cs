/*
 * A panel of item action buttons that follows the current selection and forwards button clicks as
 * item actions. OnItemSelectionChanged stores the selected TransferObject and enables buttons by
 * its concrete type. OnActionButtonMouseLeftUp later sends that stored object, with the clicked
 * ActionButton's IconActionCommand, to OnItemAction subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;

namespace MovieStudio.Controls
{
    public partial class ItemActionControlPanel : UserControl, INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event ItemActionHandler OnItemAction;

        /// <summary>
        /// The selection the next action applies to; it is null when nothing is selected, and
        /// clicks then do nothing.
        /// </summary>
        protected TransferObject m_ActualTransferObject;

        public ItemActionControlPanel()
        {
            InitializeComponent();
            this.DataContext = this;
        }
        /// <summary>
        /// Deselecting, or passing null, clears the stored object and disables all four buttons. A
        /// video item enables all of them, while an audio or picture item enables only
        /// DuplicateButton. Any other TransferObject type is still stored but leaves every button
        /// disabled.
        /// </summary>
        public void OnItemSelectionChanged(TransferObject ddo, bool bSelected)
        {
            bool bMovie         = false;
            bool bPicture       = false;
            bool bAudio         = false;
            if (!bSelected || ddo == null)
            {
                m_ActualTransferObject = null;
            }
            else
            {
                m_ActualTransferObject = ddo;
                if (ddo is VideoItemTransferObject)
                {
                    bMovie      = true;
                    bPicture    = false;
                    bAudio      = false;
                }
                else if (ddo is AudioItemTransferObject)
                {
                    bMovie      = false;
                    bPicture    = false;
                    bAudio      = true;
                }
                else if (ddo is PictureItemTransferObject)
                {
                    bMovie      = false;
                    bPicture    = true;
                    bAudio      = false;
                }
            }
            //Handle Buttons
            DuplicateButton.IsEnabled       = bAudio || bMovie || bPicture;
            MutlipleCuttingButton.IsEnabled = bMovie;
            CutCommercialsButton.IsEnabled  = bMovie;
            CutStartEndButton.IsEnabled     = bMovie;
            // Notifies bindings under the name IsEnabled after the button states change.
            firePropertyChanged("IsEnabled");
        }
        private void firePropertyChanged(String sName)
        {
            if (PropertyChanged != null)
            { 
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }
        }

        /// <summary>
        /// Does nothing without a stored selection, when the sender is not an ActionButton, or when
        /// OnItemAction has no subscribers.
        /// </summary>
        private void OnActionButtonMouseLeftUp(object sender, MouseButtonEventArgs e)
        {
            if (m_ActualTransferObject == null)
                return;
            ActionButton b = sender as ActionButton;
            if (b != null)
            {
                if (OnItemAction != null)
                    OnItemAction(m_ActualTransferObject, b.IconActionCommand);
            }
        }
    }
}
