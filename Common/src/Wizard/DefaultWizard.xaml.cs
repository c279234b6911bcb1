/*
 * Hosts a page-based wizard by wrapping a PageController and a swappable navigation control,
 * forwarding their events outward as its own FinishClick, HelpClick, AbortClick and PageChanged.
 * Next and Prev clicks from the navigation control drive the controller, and each page change
 * reconfigures the navigation buttons: default captions and enabled states first, then any
 * per-page overrides read through AnnotationOverrideHandler. Page-transition storyboards pass
 * straight through to the controller, while show and hide storyboards for the title and navigation
 * areas are loaded from the XAML resources at construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Common.Wizard.Interfaces;
using Common.Wizard;
using System.Windows.Media.Animation;


namespace Common.Wizard
{
	/// <summary>
	/// Interaction logic for DefaultWizard.xaml
	/// </summary>
	public partial class DefaultWizard : UserControl, IWizard
	{
		#region Events

		public event RoutedEventHandler FinishClick;
		public event Delegates.HelpClickHandler HelpClick;
		public event Delegates.AbortClickHandler AbortClick;
		public event PageController.PageChangedEventHandler PageChanged;

		#endregion

		#region Properties

		public Storyboard NavigationControlShowStoryboard { get; set; }
		public Storyboard NavigationControlHideStoryboard { get; set; }

		public Storyboard TitleControlShowStoryboard { get; set; }
		public Storyboard TitleControlHideStoryboard { get; set; }

		public String LastPageNextButtonCaption { get; set; }

		#endregion

		/// <summary>
		/// Owns the page sequence and transition animations; it becomes the main content and its
		/// FinishClick and PageChanged events are handled here.
		/// </summary>
		protected PageController m_WizardBase = new PageController();
		public DefaultWizard()
		{
			InitializeComponent();
			// An empty caption means the last page's Next button shows the localized "Finish"
			// text.
			LastPageNextButtonCaption = "";
			// Assigning through the property subscribes this wizard to the default control's click
			// events and places it in the layout.
			NavigationControl = new DefaultNavigationControl();
			MainControl.Content = m_WizardBase;
			TitleControl.Content = null;
			m_WizardBase.FinishClick += new RoutedEventHandler(wizardBase_FinishClick);
			m_WizardBase.PageChanged += new PageController.PageChangedEventHandler(wizardBase_PageChanged);

			// Resourcen sind in XAML definiert
			NavigationControlShowStoryboard = (Storyboard)Resources["showNavigationControlStoryboard"];
			NavigationControlHideStoryboard = (Storyboard)Resources["hideNavigationControlStoryboard"];
			TitleControlShowStoryboard = (Storyboard)Resources["showTitleControlStoryboard"];
			TitleControlHideStoryboard = (Storyboard)Resources["hideTitleControlStoryboard"];
		}

		/// <summary>
		/// These four storyboard properties store nothing here; they read and write the
		/// controller's values.
		/// </summary>
		public Storyboard SbNextIn
		{
			get { return m_WizardBase.SbNextIn; }
			set { m_WizardBase.SbNextIn = value; }
		}

		public Storyboard SbNextOut
		{
			get { return m_WizardBase.SbNextOut; }
			set { m_WizardBase.SbNextOut = value; }
		}

		public Storyboard SbPrevIn
		{
			get { return m_WizardBase.SbPrevIn; }
			set { m_WizardBase.SbPrevIn = value; }
		}

		public Storyboard SbPrevOut
		{
			get { return m_WizardBase.SbPrevOut; }
			set { m_WizardBase.SbPrevOut = value; }
		}

		/// <summary>
		/// Worked case on the last page (Next is null) with no overrides and an empty
		/// LastPageNextButtonCaption: Next shows "Finish" and stays enabled, Help and Abort are
		/// enabled, and Prev is enabled only if the page has a predecessor.
		/// </summary>
		void wizardBase_PageChanged(object sender, IWizardPage page)
		{
			m_navigationControl.PreviousButtonEnabled = CurrentPage.Prev != null;
			if (CurrentPage.Next == null)
			{
				if (LastPageNextButtonCaption == "")
				{
					m_navigationControl.NextButtonText = Ash_Lang2.Interop.Lang._("Common.Wizard.DefaultWizard.NextButton.Finish", "Finish");
				}
				else
				{
					m_navigationControl.NextButtonText = LastPageNextButtonCaption;
				}
			}
			else
			{
				m_navigationControl.NextButtonText = Ash_Lang2.Interop.Lang._("Common.Wizard.DefaultWizard.NextButton.Next", "Next");
			}
			// Check for overrides
			String nb = AnnotationOverrideHandler.TryGetOverrideButtonCaption(page, PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext);
			String pb = AnnotationOverrideHandler.TryGetOverrideButtonCaption(
								page, PageButtonCaptionOverride.PageButtonTypeEnum.ButtonPrev);
			
			// An empty string means the page has no caption override, so the caption set above is
			// kept.
			if (nb != String.Empty)
				m_navigationControl.NextButtonText = nb;
			if (pb != String.Empty)
				m_navigationControl.PreviousButtonText = pb;

			// b is reset to true before each query, and its value is used only when
			// TryGetOverriageButtonEnabled returns true.
			bool b = true;
			if (AnnotationOverrideHandler.TryGetOverriageButtonEnabled(page,
			                                                PageButtonEnableOverride.PageButtonTypeEnum.ButtonHelp, ref b))
			{
				m_navigationControl.HelpButtonEnabled = b;
			} 
			else
			{
				m_navigationControl.HelpButtonEnabled = true;
			}

			b = true;
			if (AnnotationOverrideHandler.TryGetOverriageButtonEnabled(page,
			                                                PageButtonEnableOverride.PageButtonTypeEnum.ButtonNext, ref b))
			{
				m_navigationControl.NextButtonEnabled = b;
			} else
			{
				// Without an override, Next stays enabled; on the last page it acts as Finish.
				m_navigationControl.NextButtonEnabled = true;
			}
			
			b = true;
			if (AnnotationOverrideHandler.TryGetOverriageButtonEnabled(page,
			                                                PageButtonEnableOverride.PageButtonTypeEnum.ButtonPrev, ref b))
			{
				m_navigationControl.PreviousButtonEnabled = b;
			} else
			{
				// Without an override Prev follows the page chain, matching the value set at the
				// top of this method.
				m_navigationControl.PreviousButtonEnabled = m_WizardBase.CurrentPage.Prev != null;
			}
			
			b = true;
			if (AnnotationOverrideHandler.TryGetOverriageButtonEnabled(page,
			                                                PageButtonEnableOverride.PageButtonTypeEnum.ButtonAbort, ref b))
			{
				m_navigationControl.AbortButtonEnabled = b;
			} else
			{
				m_navigationControl.AbortButtonEnabled = true;
			}

			// Set the current Help Topic:
			m_navigationControl.HelpTopic = m_WizardBase.CurrentPage.HelpTopic;
			
			// Send Event to our listeners:
			if (PageChanged != null) PageChanged(this, page);
		}

		void NavigationControl_HelpClick(object sender, string sHelpTopic)
		{
			// Send Event to our listeners
			if (HelpClick != null) HelpClick(this, sHelpTopic);
		}

		/// <summary>
		/// Passes the page that was current when Abort was clicked, not the click's event args.
		/// </summary>
		void NavigationControl_AbortClick(object sender, RoutedEventArgs e)
		{
			// Send Event to our listeners
			if (AbortClick != null) AbortClick(this, m_WizardBase.CurrentPage);
		}

		void wizardBase_FinishClick(object sender, RoutedEventArgs e)
		{
			// Forwarded with null event args rather than the controller's.
			if (FinishClick != null) FinishClick(this, null);
		}

		void NavigationControl_PrevClick(object sender, RoutedEventArgs e)
		{
			PreviousPage();
		}

		void NavigationControl_NextClick(object sender, RoutedEventArgs e)
		{
			NextPage();
		}

		private INavigationControl m_navigationControl;
		/// <summary>
		/// Setting a control subscribes this wizard's handlers to its four click events and shows
		/// it; a value that is not a Control leaves the host area empty.
		/// </summary>
		public INavigationControl NavigationControl
		{
			get { return m_navigationControl; }
			set 
			{
				m_navigationControl = value;
				NavigationControl.NextClick += new RoutedEventHandler(NavigationControl_NextClick);
				NavigationControl.PrevClick += new RoutedEventHandler(NavigationControl_PrevClick);
				NavigationControl.AbortClick += new RoutedEventHandler(NavigationControl_AbortClick);
				NavigationControl.HelpClick += new Delegates.HelpClickHandler(NavigationControl_HelpClick);

				NavigationContentControl.Content = value as Control;
			}
		}


		public IWizardPage CurrentPage
		{
			get { return m_WizardBase.CurrentPage; }
			set { m_WizardBase.CurrentPage = value; }
		}

		public void NextPage()
		{
			// Clicks that arrive while a transition storyboard is running are ignored, so page
			// changes cannot overlap.
			if (!m_WizardBase.IsStoryboardRunning)
				m_WizardBase.NextPage();
		}

		public void PreviousPage()
		{
			if (!m_WizardBase.IsStoryboardRunning)
				m_WizardBase.PreviousPage();
		}

		public void HideTitle(bool animate)
		{
			if (m_title == null)
				return;

			// When animating, the title is collapsed in the storyboard's Completed handler so the
			// hide animation plays to its end.
			if (animate)
			{
				TitleControlHideStoryboard.Completed += (s, e) =>
				{
					m_title.Visibility = Visibility.Collapsed;
				};
				m_title.BeginStoryboard(TitleControlHideStoryboard);
			}
			else
			{
				m_title.Visibility = Visibility.Collapsed;
			}
		}

		public void ShowTitle(bool animate)
		{
			if (m_title == null)
				return;
			// Made visible before the storyboard starts, since a collapsed element would not show
			// the animation.
			m_title.Visibility = Visibility.Visible;
			if (animate)
			{
				m_title.BeginStoryboard(TitleControlShowStoryboard);
			}
		}

		/// <summary>
		/// Same pattern as HideTitle, with the navigation control cast to Control so
		/// BeginStoryboard can be called on it.
		/// </summary>
		public void HideNavigationControl(bool animate)
		{
			if (m_navigationControl == null)
				return;

			if (animate)
			{
				NavigationControlHideStoryboard.Completed += (s, e) =>
				{
					m_navigationControl.Visibility = Visibility.Collapsed;
				};
				((Control)m_navigationControl).BeginStoryboard(NavigationControlHideStoryboard);
			}
			else
			{
				m_navigationControl.Visibility = Visibility.Collapsed;
			}
		}

		public void ShowNavigationControl(bool animate)
		{
			if (m_navigationControl == null)
				return;
			m_navigationControl.Visibility = Visibility.Visible;
			if (animate)
			{
				((Control)m_navigationControl).BeginStoryboard(NavigationControlShowStoryboard);
			}
		}

		private ContentControl m_title = null;
		/// <summary>
		/// Setting the title also places it in TitleControl; with a null title, HideTitle and
		/// ShowTitle return without doing anything.
		/// </summary>
		public ContentControl Title 
		{
			get { return m_title; }
			set
			{
				m_title = value;
				TitleControl.Content = value;
			}
		}
	}
}
