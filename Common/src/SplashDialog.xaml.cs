/*
 * Runs a splash window that fades in on ShowSplash and closes itself once its fade-out, started by
 * HideSplash, finishes. The constructor loads both storyboards from the window's resources;
 * assigning them runs the change callbacks, which subscribe to each storyboard's Completed event.
 * Fade-in completion is passed on to OnFadeInComplete subscribers, and fade-out completion closes
 * the window. CurrentProgress can be used from any thread because it goes through the window's
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Common
{
	public partial class SplashDialog
	{
		public delegate void OnFadeInCompletedEventHandler(SplashDialog sender);

		/// <summary>
		/// Backing delegate for OnFadeInComplete, changed only through the accessors'
		/// compare-exchange loops.
		/// </summary>
		private OnFadeInCompletedEventHandler _evtOnFadeInCompleted;

		private static readonly string DEFAULT_FADE_IN_STORYBOARD_NAME = "WindowFadeIn";
		private static readonly string DEFAULT_FADE_OUT_STORYBOARD_NAME = "WindowFadeOut";

		public static readonly DependencyProperty FadeInStoryboardProperty =
			DependencyProperty.Register("FadeInStoryboard", typeof(Storyboard),
				typeof(SplashDialog), new PropertyMetadata(null, OnFadeInStoryboardChanged));

		public static readonly DependencyProperty FadeOutStoryboardProperty =
			DependencyProperty.Register("FadeOutStoryboard", typeof(Storyboard),
				typeof(SplashDialog), new PropertyMetadata(null, OnFadeOutStoryboardChanged));

		public static readonly DependencyProperty SplashImageProperty =
			DependencyProperty.Register("SplashImage", typeof(ImageSource),
				typeof(SplashDialog), new PropertyMetadata(null, OnSplashImageChanged));

		public event OnFadeInCompletedEventHandler OnFadeInComplete
		{
			add
			{
				// Builds the combined delegate list and swaps it in only if no other thread
				// replaced the field meanwhile; otherwise it retries with the newer value, so
				// concurrent subscriptions are not lost.
				OnFadeInCompletedEventHandler threadSafeHandler = _evtOnFadeInCompleted;
				OnFadeInCompletedEventHandler assumedHandler;
				do
				{
					assumedHandler = threadSafeHandler;
					OnFadeInCompletedEventHandler handlerToAdd =
						(OnFadeInCompletedEventHandler)Delegate.Combine(assumedHandler, value);
					threadSafeHandler =
						System.Threading.Interlocked.CompareExchange<OnFadeInCompletedEventHandler>(ref _evtOnFadeInCompleted, handlerToAdd, assumedHandler);
				} while (threadSafeHandler != assumedHandler);
			}
			remove
			{
				// Same retry loop as add, using Delegate.Remove.
				OnFadeInCompletedEventHandler threadSafeHandler = _evtOnFadeInCompleted;
				OnFadeInCompletedEventHandler assumedHandler;
				do
				{
					assumedHandler = threadSafeHandler;
					OnFadeInCompletedEventHandler handlerToRemove =
						(OnFadeInCompletedEventHandler)Delegate.Remove(assumedHandler, value);
					threadSafeHandler =
						System.Threading.Interlocked.CompareExchange<OnFadeInCompletedEventHandler>(ref _evtOnFadeInCompleted, handlerToRemove, assumedHandler);
				} while (threadSafeHandler != assumedHandler);
			}
		}

		public static void OnFadeInStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SplashDialog splash = (SplashDialog)d;
			Storyboard fadeInStoryboard = (Storyboard)e.NewValue;

			// Ties the end of whichever fade-in storyboard is assigned to onFadeInCompleted.
			fadeInStoryboard.Completed += splash.onFadeInCompleted;
		}

		public static void OnFadeOutStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SplashDialog splash = (SplashDialog)d;
			Storyboard fadeOutStoryboard = (Storyboard)e.NewValue;

			fadeOutStoryboard.Completed += splash.onFadeOutCompleted;
		}

		public static void OnSplashImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SplashDialog dialog = (SplashDialog)d;
			ImageSource image = (ImageSource)e.NewValue;
			dialog.BackgroundImage.Source = image;
		}

		/// <summary>
		/// betaLogo and bHasProgress decide whether the beta logo and the progress bar are visible;
		/// Hidden keeps their layout space.
		/// </summary>
		public SplashDialog(bool betaLogo, bool bHasProgress = false)
		{
			InitializeComponent();

			// Setting these runs the change callbacks, which hook the completion handlers that
			// ShowSplash and HideSplash depend on.
			FadeInStoryboard = (Storyboard)Resources[DEFAULT_FADE_IN_STORYBOARD_NAME];
			FadeOutStoryboard = (Storyboard)Resources[DEFAULT_FADE_OUT_STORYBOARD_NAME];
			if (!betaLogo)
			{
				BetaLogoImage.Visibility = System.Windows.Visibility.Hidden;
			}
			if (!bHasProgress)
			{
				splashProgress.Visibility = System.Windows.Visibility.Hidden;
			}
		}

		public Storyboard FadeInStoryboard
		{
			get { return (Storyboard)GetValue(FadeInStoryboardProperty); }
			set { SetValue(FadeInStoryboardProperty, value); }
		}

		public Storyboard FadeOutStoryboard
		{
			get { return (Storyboard)GetValue(FadeOutStoryboardProperty); }
			set { SetValue(FadeOutStoryboardProperty, value); }
		}

		public ImageSource SplashImage
		{
			get { return (ImageSource)GetValue(SplashImageProperty); }
			set { SetValue(SplashImageProperty, value); }
		}

		public void ShowSplash()
		{
			BeginStoryboard(FadeInStoryboard);
			this.Show();
		}

		private void onFadeInCompleted(object sender, EventArgs e)
		{
			if (_evtOnFadeInCompleted != null)
				_evtOnFadeInCompleted(this);
		}

		private void onFadeOutCompleted(object sender, EventArgs e)
		{
			// The window closes only here, once the fade-out storyboard completes; HideSplash
			// itself does not close it.
			Close();
		}

		public void HideSplash()
		{
			BeginStoryboard(FadeOutStoryboard);
		}

		public double CurrentProgress
		{
			set
			{
				// Queued with BeginInvoke, so the setter returns at once; NaN is replaced by the
				// bar's Minimum. On the UI thread, a read right after a set still returns the
				// previous value until the dispatcher runs the update.
				this.Dispatcher.BeginInvoke(new Action<double>(
				(double _fVal) => 
				{
					if (double.IsNaN(_fVal))
						_fVal = splashProgress.Minimum;
					splashProgress.Value = _fVal; 
				}), value);
			}
			get
			{
				// On the UI thread the bar is read directly; from other threads Invoke blocks
				// until the UI thread returns the value.
				if (this.Dispatcher.CheckAccess())
					return splashProgress.Value;
				return this.Dispatcher.Invoke(new Func<double>(() => splashProgress.Value));
			}
		}
	}
}
