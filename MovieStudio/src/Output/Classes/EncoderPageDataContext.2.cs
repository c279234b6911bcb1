/*
 * Holds the bindable state of the encoding progress view: remaining and elapsed seconds, progress,
 * preview image and encoder phase. Each setter raises PropertyChanged with its own property name
 * so WPF bindings refresh. The numeric and image setters notify on every assignment, even if the
 * value is the same, while Phase notifies only when the value actually changes.
 */
using System.ComponentModel;
using System.Windows.Media;
using MovieStudio.Classes;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.ItemData;
using MovieStudio.Adav.classes;
using System.Windows;
using MovieStudio.Adav;
using MovieStudio.Output.Profiles;

namespace MovieStudio.Output.Classes {
    class EncoderPageDataContext : INotifyPropertyChanged {
        private ImageSource m_previewImageSource;
        private double m_fEncoderProgress;
        private double m_fRemainingTimeSeconds;
        private double m_fCurrentTimeSeconds;
        private ProjectEncoder.EncoderPhase m_nPhase;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no listener has subscribed.
        /// </summary>
        private void firePropertyChanged(string propertyName) {
            if (this.PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public double RemainingTimeSeconds {
            get { return m_fRemainingTimeSeconds; }
            set { m_fRemainingTimeSeconds = value; firePropertyChanged("RemainingTimeSeconds"); }
        }

        public double CurrentTimeSeconds {
            get { return m_fCurrentTimeSeconds; }
            set { m_fCurrentTimeSeconds = value; firePropertyChanged("CurrentTimeSeconds"); }
        }

        public double EncoderProgress {
            get { return m_fEncoderProgress; }
            set { m_fEncoderProgress = value; firePropertyChanged("EncoderProgress"); }
        }

        public ImageSource PreviewImage {
            get { return m_previewImageSource; }
            set { m_previewImageSource = value; firePropertyChanged("PreviewImage"); }
        }

        public ProjectEncoder.EncoderPhase Phase {
            get { return m_nPhase; }
            set {
                // Repeated assignments of the same phase cause no notification, so bindings to
                // Phase refresh only on a real change.
                if (m_nPhase != value) {
                    m_nPhase = value;
                    firePropertyChanged("Phase");
                }
            }
        }
    }

}
