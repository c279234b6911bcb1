/*
 * Runs the wizard page for choosing an output media format from the shared OutputPageData. On
 * entry it subscribes to the data's PropertyChanged and restores the last format and profile by
 * matching stored TextIds. If no format gets selected, it falls back to the first one. Each change
 * of SelectedMediaFormat refreshes the navigation control and the Next button label. When the
 * Dolby feature is on, it also shows or hides the Dolby and CUDA logos, depending on whether the
 * format's profiles carry ac3 audio or "264" video. Next branches to the drive selection page for
 * BD and DVD formats. Leaving unsubscribes and stores the selection.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using System.ComponentModel;
using MovieStudio.Output.Classes;
using MovieStudio.Interop.Profile;
using MovieStudio.Classes;
using Ash_Inet;
using MovieStudio.Interop;

namespace MovieStudio.Output
{
  /// <summary>
  /// Interaction logic for SelectMediaFormatPage.xaml
  /// </summary>
  public partial class SelectMediaFormatPage : Controls.BaseWizardPage
  {
    OutputPageData m_data;
    PropertyChangedEventHandler m_propertyChangedHandler;
    Controls.WizardNavigationControl m_wizardNavigationControl;
    Adav.DriveSelectionPage m_DriveSelectionPage;
    public SelectMediaFormatPage(OutputPageData data, Controls.WizardTitle.WizardTitleData wizardTitleData, Controls.WizardNavigationControl wizardNavigationControl, Adav.DriveSelectionPage driveSelectionPage)
      : base(wizardTitleData)
    {
      InitializeComponent();
      this.DataContext = data;
      m_data = data;
      m_DriveSelectionPage = driveSelectionPage;
      m_wizardNavigationControl = wizardNavigationControl;

      // The handler is kept in a field so that OnLeave can remove the same delegate instance that
      // OnEnter added.
      m_propertyChangedHandler = new PropertyChangedEventHandler(m_data_PropertyChanged);
    }

    public override Controls.BaseWizardPage CleanUp()
    {
      // remember next page
      Controls.BaseWizardPage nextPage = base.Next as Controls.BaseWizardPage;
      if (m_DriveSelectionPage != null)
      {
        m_DriveSelectionPage.CleanUp();
      }
      m_DriveSelectionPage = null;

      DataContext = null;

      if (m_data != null)
      {
        m_data.SelectedMediaFormat = null;
      }
      m_data = null;

      m_wizardNavigationControl = null;
      base.CleanUp();
      return nextPage;
    }

    void m_data_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName.Equals("SelectedMediaFormat"))
      {
        m_wizardNavigationControl.UpdateWizardNavigation(this);
        // The label follows whatever Next returns for the new format; for example, a DVD format
        // labels the button with the drive selection page's title.
        m_wizardNavigationControl.NextButtonText = (this.Next as Controls.BaseWizardPage).WizardTitle; 
        // The logos are managed only while the Dolby feature is enabled; otherwise they are left
        // untouched.
        if (Moviestudio.Instance.GetFeatures().DolbyEnabled)
        {
          if (hasSelectedFormatADolbyStream())
          {
            MainWindow.Instance.ShowDolbyLogo();
          }
          else
          {
            MainWindow.Instance.HideDolbyLogo();
          }

          if (hasSelectedFormatH264Video())
          {
            MainWindow.Instance.ShowCudaLogo();
          }
          else
          {
            MainWindow.Instance.HideCudaLogo();
          }
        }
      }
    }

    public override bool CanLeavePage(bool nextPage)
    {
      // Both checks apply only to forward navigation, so going back always returns true.
      if (nextPage && m_data.SelectedMediaFormat == null)
      {
        string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatPage.noprofileselected.caption", "Select output profile");
        string message = Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatPage.noprofileselected.message", "Please select an output profile for your video file.");
        MovieStudio.Dialogs.MessageDialog.Show(message, caption);
        return false;
      }

      // In a version that is not the full version, moving forward with any profile carrying ac3
      // audio shows the trial error and blocks the step.
      if (Moviestudio.Instance.GetFeatures().DolbyEnabled && !AshInetManager.RegistrationManagerIsFullVersion())
      {
        if (nextPage && hasSelectedFormatADolbyStream())
        {
          MainWindow.Instance.ShowDolbyTrialErrorEncoder();
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Enumerates the selected format's profiles and returns true at the first one whose video
    /// Extension is "264"; a null data object or format gives false. Each profile and its Video are
    /// disposed by the using blocks as the loop moves on, including the matching one.
    /// </summary>
    private bool hasSelectedFormatH264Video()
    {
      bool result = false;

      if (m_data == null || m_data.SelectedMediaFormat == null)
      {
        return false;
      }
      foreach (Profile profile in m_data.SelectedMediaFormat)
      {
        using (profile)
        {
          using (Video video = profile.Video)
          {
            if (video != null && video.Extension != null && video.Extension.Equals("264"))
            {
              result = true;
              break;
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Same scan as the H.264 check, but matches an audio Extension of "ac3". Profiles and Audio
    /// objects are disposed as they are visited.
    /// </summary>
    private bool hasSelectedFormatADolbyStream()
    {
      bool result = false;

      if (m_data == null || m_data.SelectedMediaFormat == null)
      {
        return false;
      }
      foreach (Profile profile in m_data.SelectedMediaFormat)
      {
        using (profile)
        {
          using (Audio audio = profile.Audio)
          {
            if (audio != null && audio.Extension != null && audio.Extension.Equals("ac3"))
            {
              result = true;
              break;
            }
          }
        }
      }

      return result;
    }

    public override string HelpTopic
    {
      get { return GlobalDefines.HelpIDOutputWizardSelectFormatPage; }
    }

    public override Common.IWizardPage Next
    {
      get
      {
        // Disc formats (BD or DVD) route to the drive selection page only when one was supplied.
        // All other cases, including a null format, use the base link.
        if (m_DriveSelectionPage != null && m_data.SelectedMediaFormat != null)
        {
          switch (m_data.SelectedMediaFormat.MediaFormatSubType)
          {
            case MediaFormat.MediaFormatSubTypeEnum.DISCFORMAT_BD:
            case MediaFormat.MediaFormatSubTypeEnum.DISCFORMAT_DVD:
              return m_DriveSelectionPage;
          }
        }
        return base.Next;
      }
      set
      {
        base.Next = value;
      }
    }

    public override void OnEnter(bool nextPage)
    {
      // perform the base action (required)
      base.OnEnter(nextPage);

      // hook up events
      m_data.PropertyChanged += m_propertyChangedHandler;

      // trick to select last used media format
      string lastMediaFormatId = MainWindow.Instance.LoadString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT, "");
      // An empty string is the load default, so nothing is restored when no id was stored. The
      // profile restore is nested here, so it is attempted only after a stored format id.
      if (lastMediaFormatId.Length > 0)
      {
        foreach (MediaFormat mediaFormat in m_data.MediaFormatList)
        {
          if (mediaFormat.TextId.Equals(lastMediaFormatId))
          {
            // The handler is hooked before this assignment, so any change notification it causes
            // reaches m_data_PropertyChanged and updates navigation and logos.
            m_data.SelectedMediaFormat = mediaFormat;
            break;
          }
        }

        // we also have to put a filter on the profie list...
        string lastMediaFormatProfileId = MainWindow.Instance.LoadString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, "");
        if (lastMediaFormatProfileId.Length > 0)
        {
          // The profile list searched is the one the data holds after the restored format was
          // assigned, and entries are matched by TextId.
          foreach (GroupedProfileWrapper groupedProfile in m_data.MediaFormatProfileList)
          {
            if (groupedProfile.Profile.TextId.Equals(lastMediaFormatProfileId))
            {
              m_data.SelectedMediaFormatProfile = groupedProfile;
              break;
            }
          }
        }
      }

      // if the is no format chosen yet, just choose the first format found
      if (m_data.SelectedMediaFormat == null)
      {
        // This fallback needs MediaFormatList to contain at least one entry; indexing an empty
        // list throws.
        m_data.SelectedMediaFormat = m_data.MediaFormatList[0];
      }
    }

    public override void OnEntered(bool nextPage)
    {

      // ensure, that the item is visible
      if (MediaFormatListBox.SelectedItem != null)
      {
        // The selection was made in OnEnter, and scrolling waits until the page is shown so the
        // list can bring the item into view.
        MediaFormatListBox.ScrollIntoView((MediaFormatListBox.SelectedItem));
      }
    }

    public override void OnLeave(bool nextPage)
    {
      // perform the base action
      base.OnLeave(nextPage);

      // unhook events
      m_data.PropertyChanged -= m_propertyChangedHandler;

      // store data
      if (m_data.SelectedMediaFormat != null)
      {
        MainWindow.Instance.StoreString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT, m_data.SelectedMediaFormat.TextId);
        if (m_data.SelectedMediaFormatProfile != null)
        {
          MainWindow.Instance.StoreString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, m_data.SelectedMediaFormatProfile.Profile.TextId);
        }
      }
      // The logos are hidden only when going back; moving forward leaves them visible for the
      // following pages.
      if (nextPage == false)
      {
        MainWindow.Instance.HideDolbyLogo();
        MainWindow.Instance.HideCudaLogo();
      }
    }

    public override string WizardTitle
    {
      get { return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatPage.Wizard.Title", "Select format"); }
    }

    public override string WizardDescription
    {
      get { return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatPage.Wizard.Description", "Please select an output format for your video file."); }
    }

    private void mediaProfileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Keeps a newly selected profile scrolled into view in whichever list raised the event.
      ListBox lbx = sender as ListBox;
      if (lbx != null && lbx.SelectedItem != null)
      {
        lbx.ScrollIntoView(lbx.SelectedItem);
      }
    }
  }
}
