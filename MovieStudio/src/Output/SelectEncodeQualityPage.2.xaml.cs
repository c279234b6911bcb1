/*
 * Runs the wizard page for choosing the encode quality, bound to the shared OutputPageData. On
 * entry it restores the last stored quality into the data. Once the page is shown, it asks the
 * data to update the quality image index. If that returns more than 1, a timer cycles the preview
 * image: each tick fades the image out, and the fade-out's Completed handler advances the index
 * and fades the image back in. Leaving stops the timer and stores the chosen quality, and CleanUp
 * drops the timer, storyboards and data.
 */
using System;
using System.Windows;
using MovieStudio.Output.Classes;
using MovieStudio.Classes;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MovieStudio.Output
{
  /// <summary>
  /// Interaction logic for SelectEncodeQualityPage.xaml
  /// </summary>
  public partial class SelectEncodeQualityPage : Controls.BaseWizardPage
  {
    OutputPageData data;
    DispatcherTimer m_timer;
    Storyboard m_fadeOutImage;
    Storyboard m_fadeInImage;
    public SelectEncodeQualityPage(OutputPageData data, Controls.WizardTitle.WizardTitleData wizardTitleData)
      : base(wizardTitleData)
    {
      InitializeComponent();
      this.data = data;
      this.DataContext = data;

      // The fade-out is cloned so that the Completed handler attaches only to this page's copy and
      // not to the window's shared storyboard; the fade-in needs no handler and is used as is.
      m_fadeOutImage = MainWindow.Instance.DefaultFadeOutStoryboard.Clone() as Storyboard;
      m_fadeOutImage.Completed += new EventHandler(m_fadeOutImage_Completed);
      m_fadeInImage = MainWindow.Instance.DefaultFadeInStoryboard;

      // Single-file mode is the starting state: the estimated-size grid is shown and the
      // multi-quality grid is hidden.
      EnableMultiFileDisplay = false;
    }

    public override Controls.BaseWizardPage CleanUp()
    {
      // OnLeave may already have stopped and cleared the timer, so CleanUp checks it for null.
      if (m_timer != null)
      {
        m_timer.Stop();
        m_timer = null;
      }
      m_fadeInImage = null;
      m_fadeOutImage = null;
      DataContext = null;
      data = null;
      return base.CleanUp();
    }

    void m_fadeOutImage_Completed(object sender, EventArgs e)
    {
      // The index moves on while the image is fully faded out, which hides the swap; the fade-in
      // then reveals the new image.
      data.UpdateQualityImageIndex();
      image.BeginStoryboard(m_fadeInImage);
    }

    public bool EnableMultiFileDisplay
    {
      get
      {
        return multiQualityDisplayGrid.Visibility == Visibility.Visible;
      }
      set
      {
        // The estimated-size grid and the multi-quality grid are shown alternately, never
        // together; the getter reads the multi-quality grid, so it returns true when multi-file
        // display is on.
        estimatedFileSizeGrid.Visibility = value ? Visibility.Hidden : Visibility.Visible;
        multiQualityDisplayGrid.Visibility = value ? Visibility.Visible : Visibility.Hidden;
      }
    }

    public override bool CanLeavePage(bool nextPage)
    {
      return true;
    }

    public override string HelpTopic
    {
      get { return GlobalDefines.HelpIDOutputWizardSelectQualityPage; }
    }

    public override void OnEnter(bool nextPage)
    {
      // perform the base action (required)
      base.OnEnter(nextPage);

      // get the stored value for the last used qualitysetting
      double lastUsedQuality = MainWindow.Instance.LoadDouble(GlobalDefines.REG_LAST_QUALITYVALUE, data.SelectedQuality);

      // The current SelectedQuality is the fallback for the load, so with nothing stored the value
      // stays as it was.
      data.SelectedQuality = lastUsedQuality;
    }

    public override void OnEntered(bool nextPage)
    {
      int newIndex = data.UpdateQualityImageIndex();
      // Cycling only makes sense with more than one image; for an index of 0 or 1 no timer is
      // created.
      if (newIndex > 1)
      {
        m_timer = new DispatcherTimer();
        // Each image stays up for 3 seconds in multi-file display and for 2 seconds otherwise.
        if (EnableMultiFileDisplay)
        {
          m_timer.Interval = TimeSpan.FromSeconds(3.0);
        }
        else
        {
          m_timer.Interval = TimeSpan.FromSeconds(2.0);
        }
        m_timer.Tick += new EventHandler(m_timer_Tick);
        m_timer.Start();
      }
    }

    void m_timer_Tick(object sender, EventArgs e)
    {
      image.BeginStoryboard(m_fadeOutImage);
    }

    public override void OnLeave(bool nextPage)
    {
      if (m_timer != null)
      {
        m_timer.Stop();
        m_timer = null;
      }
      base.OnLeave(nextPage);
      // The quality is stored whichever way the page is left, back or forward.
      MainWindow.Instance.StoreDouble(GlobalDefines.REG_LAST_QUALITYVALUE, data.SelectedQuality);
    }

    public override string WizardTitle
    {
      get { return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Title", "Select quality"); }
    }

    public override string WizardDescription
    {
      get
      {
        if (EnableMultiFileDisplay)
        {
          return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Description.MultipleFiles", "Please select the encode quality for your video files.");
        }
        return Ash_Lang2.Interop.Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Description", "Please select the encode quality for your video file.");
      }
    }
  }
}
