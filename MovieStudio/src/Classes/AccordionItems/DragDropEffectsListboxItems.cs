/*
 * Wraps an EffectXml definition as a preview item for an effects list. It exposes a localized
 * label, an icon bitmap, and a size derived from the main window's effect-list scale value. Change
 * notifications are raised by hand when selection changes or when RefreshSize is called, so bound
 * views re-read the dependent properties. Nothing is loaded in the background, so IsLoading
 * returns false and CancelPendingThreads has nothing to stop.
 */
namespace MovieStudio.Classes.AccordionItems
{
    using Ash_Lang2;
    using Common.Logging;
    using Common.Logging.Classes;
    using Common.Logging.Interfaces;
    using MovieStudio.Classes;
    using MovieStudio.Classes.AccordionListbox;
    using MovieStudio.Classes.TransferItems;
    using MovieStudio.Interop.EffectXml;
    using MovieStudio.Interop.ThemeXml;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Peru;
    using Uri = Peru.Uri;

    public class EffectPreviewItem : IEffectXmlBasedPreviewItem, IPreviewItem, INotifyPropertyChanged
    {
        protected bool m_bSelected;
        protected EffectXml m_Effectxml;

        public EffectPreviewItem(EffectXml effectxml)
        {
            this.m_bSelected = false;
            this.m_Effectxml = effectxml;
        }

        public void CancelPendingThreads()
        {
        }

        public void RefreshSize()
        {
            if (this.PropertyChanged != null)
            {
                // Width and height both derive from the same scale value, so both are announced
                // together.
                this.PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
                this.PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        public void ReloadThumbnail()
        {
            // Reloading amounts to re-announcing the size; Icon already builds a new bitmap on
            // every read.
            this.RefreshSize();
        }

        public bool IsLoading
        {
            get
            {
                return false;
            }
        }

        public bool Selected
        {
            get
            {
                return this.m_bSelected;
            }
            set
            {
                this.m_bSelected = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                    // SelectedOpacity is announced alongside Selected so that bindings depending
                    // on the selection re-evaluate.
                    this.PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        public ImageSource Icon
        {
            get
            {
                // Asks the XML for the icon at size 0x60 (96); a null result makes Icon return
                // null.
                Uri icon = this.m_Effectxml.GetIconURIForSize(0x60);
                if (icon != null)
                {
                    // The Peru.Uri is converted to System.Uri through its string form, because
                    // BitmapImage needs a System.Uri.
                    BitmapImage image = new BitmapImage(new global::System.Uri(icon.ToString()));
                    if (image.CanFreeze)
                    {
                        // A frozen bitmap is read-only and can be used from threads other than the
                        // one that created it.
                        image.Freeze();
                    }
                    return image;
                }
                return null;
            }
        }

        public string Label
        {
            get
            {
                return AshLangManager.GetLocalString(this.m_Effectxml.GetTextID(), this.m_Effectxml.GetDefaultText());
            }
        }

        public double ImageWidth
        {
            get
            {
                return MainWindow.Instance.GetEffectListItemScaleValue();
            }
        }

        public double ImageHeight
        {
            get
            {
                // Height is 1.2 times the width, so a scale value of 100 gives a 100 x 120 item.
                return (MainWindow.Instance.GetEffectListItemScaleValue() * 1.2);
            }
        }
        /// <summary>
        /// Explicit interface implementation: the raw XML is reachable only through an
        /// IEffectXmlBasedPreviewItem reference.
        /// </summary>
        EffectXml IEffectXmlBasedPreviewItem.Xml
        {
            get
            {
                return this.m_Effectxml;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
