/*
 * Holds the values an encoder progress page binds to: preview image, progress, remaining and
 * current time in seconds, and the encoder phase. Each setter stores the value and raises
 * PropertyChanged with the property's name so bound WPF controls refresh. Every setter except
 * Phase notifies even when the new value equals the old one.
 */
using System.ComponentModel;

using System.Windows;
using System.Windows.Media;

using Ash_Lang2.Interop;

using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop;


namespace MovieStudio.Output.Classes
{
  class EncoderPageDataContext : INotifyPropertyChanged
  {
    ImageSource m_previewImageSource;

    double m_fEncoderProgress;
    double m_fRemainingTimeSeconds;
    double m_fCurrentTimeSeconds;

    ProjectEncoder.EncoderPhase m_nPhase;

    #region INotifyPropertyChanged handling

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Copies nothing and checks for subscribers first, so setting a property before any binding is
    /// attached is a silent no-op apart from the stored value.
    /// </summary>
    void firePropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        // The string passed in must match the property name exactly, or bound controls will not
        // update.
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    #endregion

    #region data binding properties

    public double RemainingTimeSeconds
    {
      get
      {
        return m_fRemainingTimeSeconds;
      }
      set
      {
        m_fRemainingTimeSeconds = value;
        firePropertyChanged("RemainingTimeSeconds");
      }
    }

    public double CurrentTimeSeconds
    {
      get
      {
        return m_fCurrentTimeSeconds;
      }
      set
      {
        m_fCurrentTimeSeconds = value;
        firePropertyChanged("CurrentTimeSeconds");
      }
    }

    public double EncoderProgress
    {
      get
      {
        return m_fEncoderProgress;
      }
      set
      {
        m_fEncoderProgress = value;
        firePropertyChanged("EncoderProgress");
      }
    }

    public ImageSource PreviewImage
    {
      get
      {
        return m_previewImageSource;
      }
      set
      {
        m_previewImageSource = value;
        firePropertyChanged("PreviewImage");
      }
    }

    public ProjectEncoder.EncoderPhase Phase
    {
      get
      {
        return m_nPhase;
      }
      set
      {
        // Only Phase compares before assigning, so repeated writes of the same phase raise no
        // event while the numeric progress values notify on every write.
        if (m_nPhase != value)
        {
          m_nPhase = value;
          firePropertyChanged("Phase");
        }
      }
    }

    #endregion
  }
}
