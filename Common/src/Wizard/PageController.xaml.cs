/*
 * Hosts a wizard's current page as its Content and moves along the pages' Next and Prev links,
 * animating the old page out and the new one in. NextPage and PreviousPage ask the page whether it
 * may be left, call OnLeave and OnEnter, take each storyboard from AnnotationOverrideHandler or
 * fall back to the default, and pass both to runStoryBoard. runStoryBoard makes the new page
 * current when the out animation ends and calls OnEntered when the in animation ends. The
 * navigation methods are synchronized on the instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace Common.Wizard
{
	public partial class PageController : UserControl
	{
		private static readonly Common.Logging.Interfaces.ILog Log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
		protected IWizardPage m_CurrentPage;

		public event RoutedEventHandler FinishClick;
		public event PageChangedEventHandler PageChanged;

		private MouseButtonEventHandler m_previewMouseButtonEventHandler;
		/// <summary>
		/// True from the start of a transition until the in animation completes, as reported by
		/// IsStoryboardRunning.
		/// </summary>
		private bool m_bIsStoryboardRunning;

		protected Storyboard m_SbNextIn;
		protected Storyboard m_SbNextOut;
		protected Storyboard m_SbPrevIn;
		protected Storyboard m_SbPrevOut;

		public PageController() 
		{
			InitializeComponent();

			m_previewMouseButtonEventHandler =
				new System.Windows.Input.MouseButtonEventHandler(PageController_PreviewMouseDown);

			// Default transitions come from these resource keys; a missing or non-Storyboard
			// resource leaves the field null.
			m_SbNextIn = Resources["sbNextIn"] as Storyboard;
			m_SbNextOut = Resources["sbNextOut"] as Storyboard;
			m_SbPrevIn = Resources["sbPrevIn"] as Storyboard;
			m_SbPrevOut = Resources["sbPrevOut"] as Storyboard;
		}

		public delegate void PageChangedEventHandler(object sender, IWizardPage page);
		public Storyboard SbNextIn
		{
			set
			{
				m_SbNextIn = value;
			}
			get
			{
				return m_SbNextIn;
			}
		}

		public Storyboard SbNextOut
		{
			set
			{
				m_SbNextOut = value;
			}
			get
			{
				return m_SbNextOut;
			}
		}

		public Storyboard SbPrevIn
		{
			set
			{
				m_SbPrevIn = value;
			}
			get
			{
				return m_SbPrevIn;
			}
		}

		public Storyboard SbPrevOut
		{
			set
			{
				m_SbPrevOut = value;
			}
			get
			{
				return m_SbPrevOut;
			}
		}

		public bool IsStoryboardRunning
		{
			get
			{
				return m_bIsStoryboardRunning;
			}
		}

		public IWizardPage CurrentPage
		{
			get
			{
				return m_CurrentPage;
			}
			set
			{
				setCurrentPage(value);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void setCurrentPage(IWizardPage value)
		{
			if (value != null)
			{
				Log.Info("PageController: Switch wizardpage to " + value.GetType().FullName);
			}
			else
			{
				Log.Info("PageController: Switch wizardpage to null");
			}
			// Only the very first page set this way gets its transform prepared and OnEnter(true)
			// called; later pages get OnEnter from NextPage or PreviousPage before their
			// animation.
			bool isFirstPage = m_CurrentPage == null;

			m_CurrentPage = value;
			this.Content = value as System.Windows.Controls.Control;

			if (value != null)
			{
				if (isFirstPage)
				{
					checkPageDefaultStoryboardDependencies(value);
					m_CurrentPage.OnEnter(true);
				}
			}

			//fire page changed event
			if (PageChanged != null)
				PageChanged(this, value);
		}

		/// <summary>
		/// Gives a UserControl page a TransformGroup of scale, skew, rotate and translate, in that
		/// order, while its RenderTransform is still the identity; other pages and pages with their
		/// own transform are left alone.
		/// </summary>
		public void checkPageDefaultStoryboardDependencies(IWizardPage page)
		{
		   if (!(page is UserControl))
			 return;

		   UserControl uc = (UserControl)page;

		   //if render transform is still default we init it
		   if (object.Equals(uc.RenderTransform, Transform.Identity))
		   {
			 //set a default transformgroup object
			 TransformGroup tg = new TransformGroup();
			 tg.Children.Add(new ScaleTransform());
			 tg.Children.Add(new SkewTransform());
			 tg.Children.Add(new RotateTransform());
			 tg.Children.Add(new TranslateTransform());
			 uc.RenderTransform = tg;
		   }
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void NextPage()
		{
			// If the page refuses to be left nothing happens. OnLeave(true) runs even on the last
			// page, just before FinishClick.
			if (m_CurrentPage.CanLeavePage(true))
			{
				CurrentPage.OnLeave(true);

				if (CurrentPage.Next != null)
				{
					IWizardPage nextPage = CurrentPage.Next;

					// The next page is entered before either animation starts.
					nextPage.OnEnter(true);

					// As these calls use it, the first flag selects in versus out and the second
					// forward versus back; the page transform is prepared only when the default
					// storyboard is used.
					Storyboard sbCurrentOut = AnnotationOverrideHandler.TryGetOverrideStoryboard(CurrentPage, false, true);
					Storyboard sbCurrentDefault = m_SbNextOut;
					if (sbCurrentOut != null)
					{
						sbCurrentDefault = sbCurrentOut;
					}
					else
					{
						checkPageDefaultStoryboardDependencies(CurrentPage);
					}

					Storyboard sbNextOverride = AnnotationOverrideHandler.TryGetOverrideStoryboard(nextPage, true, true);
					Storyboard sbNext = m_SbNextIn;
					if (sbNextOverride != null)
					{
						sbNext = sbNextOverride;
					}
					else
					{
						checkPageDefaultStoryboardDependencies(nextPage);
					}

					runStoryBoard(sbCurrentDefault, sbNext, nextPage, true);
				}
				else
				{
					// No next page means the wizard is finished; FinishClick is raised with null
					// event args.
					if (FinishClick != null)
						FinishClick(this, null);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void PreviousPage()
		{
			if (!CurrentPage.CanLeavePage(false))
				return;
			// Unlike NextPage, a missing previous page is checked before OnLeave, so the page is
			// not left at all.
			if (CurrentPage.Prev == null)
				return;

			IWizardPage prevPage = CurrentPage.Prev;

			CurrentPage.OnLeave(false);
			prevPage.OnEnter(false);

			Storyboard sbCurrentOut = AnnotationOverrideHandler.TryGetOverrideStoryboard(CurrentPage, false, false);
			Storyboard sbCurrentDefault = m_SbPrevOut;
			if (sbCurrentOut != null)
			{
				sbCurrentDefault = sbCurrentOut;
			}
			else
			{
				checkPageDefaultStoryboardDependencies(m_CurrentPage);
			}

			Storyboard sbPrevOverride = AnnotationOverrideHandler.TryGetOverrideStoryboard(prevPage, true, false);
			Storyboard sbPrev = m_SbPrevIn;
			if (sbPrevOverride != null)
			{
				sbPrev = sbPrevOverride;
			}
			else
			{
				checkPageDefaultStoryboardDependencies(prevPage);
			}

			runStoryBoard(sbCurrentDefault, sbPrev, prevPage, false);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void runStoryBoard(Storyboard sbOut, Storyboard sbIn, IWizardPage page, bool nextPage)
		{
			Storyboard sbOutClone = sbOut.Clone();
			IWizardPage localPage = page;

			if (localPage != null)
			{
				m_bIsStoryboardRunning = true;

				EventHandler evtNext = null;
				evtNext = new EventHandler(
					delegate(object s, EventArgs e)
					{
						
						// Runs when the out animation ends, or at once if it has no children:
						// removes the click blocker from the old page and makes the target page
						// current, which sets Content and raises PageChanged.
						if (CurrentPage != localPage)
						{
							if (CurrentPage != null)
								((Control)CurrentPage).PreviewMouseDown -= this.m_previewMouseButtonEventHandler;

							CurrentPage = localPage;
						}

						if (CurrentPage != null)
						{
							((Control)CurrentPage).PreviewMouseDown -= this.m_previewMouseButtonEventHandler; 
						}

						// The in animation runs on the new page; when it completes, or immediately
						// if it is empty, the running flag is cleared, PageChanged is raised a
						// second time and OnEntered is called.
						Storyboard sbInClone = sbIn.Clone();
						EventHandler evtCompleted = new EventHandler(
							delegate(object s2, EventArgs e2)
							{
								m_bIsStoryboardRunning = false;

								if (PageChanged != null)
									PageChanged(this, CurrentPage);
								localPage.OnEntered(nextPage);
							}
							);
						if (sbInClone.Children.Count == 0)
						{
							evtCompleted(sbInClone, EventArgs.Empty);
						}
						else
						{
							sbInClone.Completed += evtCompleted;
							((Control)localPage).BeginStoryboard(sbInClone);
						}
					}
					);

				EventHandler evtFinish = evtNext;
				if (sbOutClone.Children.Count == 0)
				{
					evtFinish(sbOutClone, EventArgs.Empty);
				}
				else
				{
					// While the out animation plays, mouse presses on the old page are swallowed
					// by the preview handler, which the completion callback removes again.
					sbOutClone.Completed += evtFinish;
					((Control)CurrentPage).PreviewMouseDown += this.m_previewMouseButtonEventHandler;
					((Control)CurrentPage).BeginStoryboard(sbOutClone);
				}
			}
		}

		private void PageController_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Marking the tunnelling event handled keeps the press from reaching the page's
			// controls.
			e.Handled = true;
		}
	}
}
