/*
 * Abstract base for wizard pages, linked in a chain through Next and Prev. OnEnter copies the
 * page's title, description and description flag into shared title data and installs shortcuts;
 * OnLeave removes the shortcuts. Attributed properties supply the transition storyboards from the
 * main window's resources and the captions for the navigation buttons. CleanUp unlinks a page and
 * returns the next one, so a caller can walk and clear the chain page by page.
 */
using Common;
using Common.Wizard;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Dialogs;
using System.ComponentModel;
using System.Windows.Markup;

namespace MovieStudio.Controls
{
    public abstract class BaseWizardPage : BaseUserControl, IWizardPage
    {
        /// <summary>
        /// Title data shared with the wizard's title display; CleanUp clears it, after which
        /// OnEnter skips the title update.
        /// </summary>
        private WizardTitle.WizardTitleData m_wizardTitleData;

        public abstract bool CanLeavePage(bool nextPage);

        public BaseWizardPage(WizardTitle.WizardTitleData wizardTitleData)
        {
            this.m_wizardTitleData = wizardTitleData;
            // A default scale, skew, rotate and translate transform each leave the page unchanged
            // until something animates them.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform());
            tg.Children.Add(new SkewTransform());
            tg.Children.Add(new RotateTransform());
            tg.Children.Add(new TranslateTransform());

            this.RenderTransform = tg;
        }

        public abstract string HelpTopic
        {
            get;
        }

        public virtual BaseWizardPage CleanUp()
        {
            RemoveShortCuts();
            m_wizardTitleData = null;
            // Takes the next page before the links are cleared; the result is null when Next is
            // unset or is not a BaseWizardPage.
            BaseWizardPage nextPage = Next as BaseWizardPage;
            Next = null;
            Prev = null;
            return nextPage;
        }

        [PageTransitionOverride(PageTransitionOverride.TransitionTypeEnum.FadeInNextPage)]
        public Storyboard NextIn
        {
            get
            {
                // TryFindResource returns null when the key is missing, so this can return null.
                return (Storyboard)MainWindow.Instance.TryFindResource("wizardNextIn");
            }
        }

        [PageTransitionOverride(PageTransitionOverride.TransitionTypeEnum.FadeInPrevPage)]
        public Storyboard PrevIn
        {
            get
            {
                return (Storyboard)MainWindow.Instance.TryFindResource("wizardPrevIn");
            }
        }

        [PageTransitionOverride(PageTransitionOverride.TransitionTypeEnum.FadeOutNextPage)]
        public Storyboard NextOut
        {
            get
            {
                // NextOut and PrevOut use the same "wizardOut" storyboard.
                return (Storyboard)MainWindow.Instance.TryFindResource("wizardOut");
            }
        }

        [PageTransitionOverride(PageTransitionOverride.TransitionTypeEnum.FadeOutPrevPage)]
        public Storyboard PrevOut
        {
            get
            {
                return (Storyboard)MainWindow.Instance.TryFindResource("wizardOut");
            }
        }

        [PageButtonCaptionOverride(PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext)]
        public string NextButtonText
        {
            get
            {
                // The Next button shows the next page's title; without a next BaseWizardPage it
                // shows the localized "Next".
                if (this.Next != null && this.Next is BaseWizardPage)
                {
                    BaseWizardPage wizardPage = (BaseWizardPage)this.Next;
                    return wizardPage.WizardTitle;
                }
                else
                {
                    return Ash_Lang2.Interop.Lang._("MovieStudio.WizardNavigationControl.Next", "Next");
                }
            }
        }

        [PageButtonCaptionOverride(PageButtonCaptionOverride.PageButtonTypeEnum.ButtonPrev)]
        public string PrevButtonText
        {
            get
            {
                if (this.Prev != null && this.Prev is BaseWizardPage)
                {
                    BaseWizardPage wizardPage = (BaseWizardPage)this.Prev;
                    return wizardPage.WizardTitle;
                }
                else
                {
                    Ash_Lang2.Interop.Lang._("MovieStudio.WizardNavigationControl.Previous", "Previous");
                    // Without a previous BaseWizardPage, the back button reads as the localized
                    // "Abort Project".
                    return Ash_Lang2.Interop.Lang._("MovieStudio.WizardNavigationControl.AbortProject", "Abort Project");
                }
            }
        }

        public virtual void OnEnter(bool nextPage)
        {
            if (this.m_wizardTitleData != null)
            {
                this.m_wizardTitleData.Title = this.WizardTitle;
                this.m_wizardTitleData.Description = this.WizardDescription;
                this.m_wizardTitleData.DisplayDescription = this.DisplayDescription;
            }

            // Paired with RemoveShortCuts in OnLeave and CleanUp.
            InitShortCuts();
        }

        public abstract void OnEntered(bool nextPage);

        public virtual void OnLeave(bool nextPage)
        {
            RemoveShortCuts();
        }

        public virtual Common.IWizardPage Next { get; set; }

        public virtual Common.IWizardPage Prev { get; set; }

        public abstract string WizardTitle { get; }

        public abstract string WizardDescription { get; }

        /// <summary>
        /// Pages return false by default; the value is copied into the title data in OnEnter.
        /// </summary>
        public virtual bool DisplayDescription { get { return false; } }
    }
}
