/*
 * Abstract wizard page that ties the page lifecycle to shortcut registration and the shared title
 * area. OnEnter copies the page's title and description into the title data, sets the undo and
 * redo menu state, and registers shortcuts. OnLeave and CleanUp remove the shortcuts again. Next
 * and Prev link pages into a chain, and the navigation button captions show the neighbouring
 * page's title when that page is a BaseWizardPage. Transition storyboards are looked up by
 * resource key in the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Common;
using Common.Wizard;
using Ash_Lang2.Interop;

namespace MovieStudio.Controls
{
	public abstract class BaseWizardPage : BaseUserControl, IWizardPage
 	{
		private WizardTitle.WizardTitleData m_wizardTitleData;

		public BaseWizardPage (WizardTitle.WizardTitleData wizardTitleData)
		{
			m_wizardTitleData = wizardTitleData;

			// Every page starts with identity scale, skew, rotate and translate transforms in one
			// group, so the transition storyboards have transforms to animate.
			var transform = new TransformGroup ();
			transform.Children.Add (new ScaleTransform ());
			transform.Children.Add (new SkewTransform ());
			transform.Children.Add (new RotateTransform ());
			transform.Children.Add (new TranslateTransform ());
			RenderTransform = transform;
		}

		public virtual BaseWizardPage CleanUp() 
		{
			RemoveShortCuts ();
			m_wizardTitleData = null;
			// Returns the next page after unlinking both neighbours, so a caller can walk the
			// chain and clean it one page at a time.
			var res = Next as BaseWizardPage;
			Next = null;
			Prev = null;
			return res;
		}

		#region IWizardPage Members

		[PageTransitionOverride (PageTransitionOverride.TransitionTypeEnum.NextIn)]
		public Storyboard NextIn {
			get {
				// TryFindResource returns null when the key is missing. NextOut and PrevOut both
				// use the wizardOut resource.
				return (Storyboard)MainWindow.Instance.TryFindResource ("wizardNextIn");
			}
		}

		[PageTransitionOverride (PageTransitionOverride.TransitionTypeEnum.PrevIn)]
		public Storyboard PrevIn {
			get {
				return (Storyboard)MainWindow.Instance.TryFindResource ("wizardPrevIn");
			}
		}

		[PageTransitionOverride (PageTransitionOverride.TransitionTypeEnum.NextOut)]
		public Storyboard NextOut {
			get {
				return (Storyboard)MainWindow.Instance.TryFindResource ("wizardOut");
			}
		}

		[PageTransitionOverride (PageTransitionOverride.TransitionTypeEnum.PrevOut)]
		public Storyboard PrevOut {
			get {
				return (Storyboard)MainWindow.Instance.TryFindResource ("wizardOut");
			}
		}

		[PageButtonCaptionOverride (PageButtonCaptionOverride.PageButtonTypeEnum.Next)]
		public string NextButtonText {
			get {
				// Falls back to the translated "Next" caption when there is no next page or it is
				// not a BaseWizardPage.
				return (Next is BaseWizardPage) ? ((BaseWizardPage)Next).WizardTitle : Ash_Lang2.Interop.Lang._ (
					"MovieStudio.WizardNavigationControl.Next", "Next");
			}
		}

		[PageButtonCaptionOverride (PageButtonCaptionOverride.PageButtonTypeEnum.Prev)]
		public string PrevButtonText {
			get {
				return (Prev is BaseWizardPage) ? ((BaseWizardPage)Prev).WizardTitle : Ash_Lang2.Interop.Lang._ (
					"MovieStudio.WizardNavigationControl.Previous", "Previous");
			}
		}

		public virtual bool EnableUndoRedoButton { get { return false; } }
		public virtual void OnEnter(bool nextPage)
		{
			if (m_wizardTitleData != null) {
				m_wizardTitleData.Title = WizardTitle;
				m_wizardTitleData.Description = WizardDescription;
			}

            // Both menu entries follow the single EnableUndoRedoButton value, which is false
            // unless a page overrides it.
            MainWindow.Instance.MenuData.EnableRedo = EnableUndoRedoButton;
            MainWindow.Instance.MenuData.EnableUndo = EnableUndoRedoButton;

			InitShortCuts ();
		}
		public abstract bool CanLeavePage(bool nextPage);
		public virtual void OnLeave(bool nextPage)
		{
			RemoveShortCuts ();
		}
		public abstract string HelpTopic { get; }
		public virtual IWizardPage Next {
			get;
			set;
		}
		public virtual IWizardPage Prev {
			get;
			set;
		}

		#endregion

		#region abstract stuff
		public abstract void OnEntered(bool nextPage);
		public abstract string WizardTitle { get; }
		public abstract string WizardDescription { get; }
		#endregion
	}
}
