/*
 * Runs the wizard page for choosing a resolution profile from the shared data's grouped profile
 * list. On entry it hooks PropertyChanged and selects the profile whose TextId matches the stored
 * one, or otherwise the first profile. A change of SelectedMediaFormatProfile fades a warning in
 * when the selected profile is not enabled, and fades it out when the profile is enabled or
 * nothing is selected. Next leads to DriveSelectionPage for the Blu-ray burn format and to
 * SelectEncodeQualityPage otherwise. Leaving unhooks the handler and stores the profile's TextId.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MovieStudio.Output.Classes;
using System.ComponentModel;
using MovieStudio.Interop;
using MovieStudio.Interop.Profile;
using MovieStudio.Classes;

namespace MovieStudio.Output
{
  /// <summary>
  /// Interaction logic for SelectMediaFormatProfilePage.xaml
  /// </summary>
  public partial class SelectMediaFormatProfilePage : Controls.BaseWizardPage
  {
    OutputPageData m_data;
    PropertyChangedEventHandler m_propertyChangedHandler;
    public SelectMediaFormatProfilePage(OutputPageData data, Controls.WizardTitle.WizardTitleData wizardTitleData)
      : base(wizardTitleData)
    {
      InitializeComponent();
      this.DataContext = data;
      m_data = data;

      // The handler is kept in a field so that OnLeave removes the same instance that OnEnter
      // added.
      m_propertyChangedHandler = new PropertyChangedEventHandler(m_data_PropertyChanged);

    }

    public override Controls.BaseWizardPage CleanUp()
    {
      m_data = null;
      DataContext = null;
      return base.CleanUp();
    }

    void m_data_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName.Equals("SelectedMediaFormatProfile"))
      {
        // With no selection there is no profile to check, so the warning is hidden.
        if (m_data.SelectedMediaFormatProfile == null)
        {
          this.BeginStoryboard((Storyboard)Resources["fadeOutWarning"]);
          return;
        }
        if (m_data.SelectedMediaFormatProfile.Profile.IsEnabled == true)
        {
          this.BeginStoryboard((Storyboard)Resources["fadeOutWarning"]);
        }
        else
        {
          this.BeginStoryboard((Storyboard)Resources["fadeInWarning"]);
        }
      }
    }

    public override bool CanLeavePage(bool nextPage)
    {
      // Only moving forward requires a profile; going back is allowed without one.
      if (nextPage && m_data.SelectedMediaFormatProfile == null)
      {
        string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatProfilePage.noprofileselected.caption", "Select output profile");
        string message = Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatProfilePage.noprofileselected.message", "Please select an output profile for your project.");
        MovieStudio.Dialogs.MessageDialog.Show(message, caption);
        return false;
      }

      return true;
    }

    public override string HelpTopic
    {
      get { return GlobalDefines.HelpIDSelectFormatPage; }
    }

    public Common.IWizardPage SelectEncodeQualityPage { get; set; }
    public Common.IWizardPage DriveSelectionPage { get; set; }

    public override Common.IWizardPage Next
    {
      get
      {
        // Next is computed from the selected format and both targets come from the public
        // properties. The setter discards any value, so the base link is never used by this page.
        if (m_data.SelectedMediaFormat != null && m_data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray)
        {
          return DriveSelectionPage;
        }
        return SelectEncodeQualityPage;
      }
      set
      {
      }
    }

    public override void OnEnter(bool nextPage)
    {
      // perform the base action (required)
      base.OnEnter(nextPage);

      // hook up events
      m_data.PropertyChanged += m_propertyChangedHandler;

      // trick to select last used media format
      string lastSelectedMediaFormatId = MainWindow.Instance.LoadString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, "");
      // Unlike the format page, no length check is made here; an empty stored id is compared
      // against every TextId as is.
      foreach (GroupedProfileWrapper groupedProfile in m_data.MediaFormatProfileList)
      {
        if (groupedProfile.Profile.TextId.Equals(lastSelectedMediaFormatId))
        {
          m_data.SelectedMediaFormatProfile = groupedProfile;
          break;
        }
      }

      // if the is no mediaFormatProfile chosen yet, just chose the first found profile
      if (m_data.SelectedMediaFormatProfile == null)
      {
        // This fallback needs MediaFormatProfileList to contain at least one entry; indexing an
        // empty list throws.
        m_data.SelectedMediaFormatProfile = m_data.MediaFormatProfileList[0];
      }
    }

    public override void OnEntered(bool nextPage)
    {
    }

    public override void OnLeave(bool nextPage)
    {
      // perform the base action
      base.OnLeave(nextPage);

      // unhook events
      m_data.PropertyChanged -= m_propertyChangedHandler;

      // store the last selected profile
      if (m_data.SelectedMediaFormatProfile != null)
      {
        // SelectMediaFormatPage uses the same key to restore and store the profile, so a choice
        // made on either page is picked up by both.
        MainWindow.Instance.StoreString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, m_data.SelectedMediaFormatProfile.Profile.TextId);
      }
    }

    public override string WizardTitle
    {
      get { return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatProfilePage.Wizard.Title", "Select resolution"); }
    }

    public override string WizardDescription
    {
      get { return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectMediaFormatProfilePage.Wizard.Description", "Please select a resolution for your video file."); }
    }
  }
}
