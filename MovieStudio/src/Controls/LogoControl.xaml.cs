/*
 * Draws a logo made of an icon, a font image and a second lettering image over two oversized
 * background layers, and moves the logo between three layouts with cloned storyboards. Callers
 * pick a layout through CurrentLogoPosition, which jumps at once, or through GotoPosition, which
 * animates and queues one callback for when the storyboard completes. Size and Loaded events
 * resize the background layers and re-place the logo, and UpdateOnMouseMove, fed by the owner,
 * shifts the back layer as the pointer moves. m_currentPosition and m_activeAnimation are shared
 * by all these paths, and the position must be stored before its storyboard is built, because the
 * storyboard reads it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Classes;

namespace MovieStudio.Controls
{
   public partial class LogoControl : NotifyPropertyChangedUserControl
   {
      /// <summary>
      /// The three layouts the logo can take; each one selects the icon and font geometry, the
      /// opacities and the animation timing in the getters below.
      /// </summary>
      public enum LogoPositions
      {          
          Big_TopOut,
          Big_MainMenu,
          Small_ActiveWizard,
      };

      /// <summary>
      /// Target left/top margin and width for one logo image; the same type carries the values for
      /// the icon and for the font.
      /// </summary>
      private class IconTransformValues
      {
          public Thickness margin;
          public double width;

          public IconTransformValues(double fXOffset, double fYOffset, double fWidth)
          {
              margin = new Thickness(fXOffset, fYOffset, 0, 0);
              width = fWidth;
          }
      }

      /// <summary>
      /// Fraction of the control size the back layer may travel; the layers are made 1 + 0.25 =
      /// 1.25 times the control, so shifting them by up to a quarter still covers it.
      /// </summary>
      private static double MOVEMENT_FACTOR = 0.25;
      private static double OVERLAY_SIZE_FACTOR = 1.0 + MOVEMENT_FACTOR;

      /// <summary>
      /// Icon width in the big layouts; TOP_OUT_Y_POS reuses it, so the top-out layout places the
      /// icon and font an icon width above the control's top edge.
      /// </summary>
      private static readonly double ICON_ORIGINAL_WIDTH = 114;
      private static readonly double ICON_SMALL_WIDTH = 28;
      private static readonly Vector ICON_SMALL_OFFSET = new Vector(4, 4);
      /// <summary>
      /// Vertical distance between the icon top and the font top in the main menu layout, also
      /// subtracted from the height before the icon top is computed.
      /// </summary>
      private static readonly double ICON_HEIGHT_OFFSET = 110;

      private static readonly double FONT_ORIGINAL_WIDTH = 448;
      private static readonly double FONT_SMALL_WIDTH = 155;
      private static readonly double FONT_SMALL_X_OFFSET = 2;

      /// <summary>
      /// In the main menu the icon top sits at a quarter of the height left after
      /// ICON_HEIGHT_OFFSET: with a 600 high control, (600 - 110) * 0.25 = 122.5.
      /// </summary>
      private static readonly double MAIN_MENU_TOP_OFFSET_FACTOR = 0.25;
      private static readonly double TOP_OUT_Y_POS = -ICON_ORIGINAL_WIDTH;

      /// <summary>
      /// Full animation length; animated moves use it for Big_MainMenu and a quarter of it, 150 ms,
      /// for Small_ActiveWizard.
      /// </summary>
      private static readonly double STORYBOARD_DURATION_MS = 600;

      //Transforms
      private TranslateTransform m_bgBackTransform;

      //Mouse
      private double m_fPercentageX;
      /// <summary>
      /// Together with the X field above, the pointer position as a fraction of the control size: 0
      /// at the left/top edge, 1 at the right/bottom for a pointer inside; both stay 0 until the
      /// first UpdateOnMouseMove.
      /// </summary>
      private double m_fPercentageY;

      //Logo
      private LogoPositions m_currentPosition = LogoPositions.Big_MainMenu;
      /// <summary>
      /// Storyboard currently driving the logo, or null; the Completed handler clears it, and
      /// UpdateLogoPosition reads it to stop or keep a running animation.
      /// </summary>
      private Storyboard m_activeAnimation = null;
      /// <summary>
      /// Callback queued by GotoPosition; the Completed handler invokes it once and then clears it.
      /// </summary>
      private EventHandler m_nextOnLogoPositionChangedCallback = null;

      public LogoControl()
      {
          // Replaces the field's Big_MainMenu default, so the first Loaded places the logo above
          // the control until a caller moves it.
          m_currentPosition = LogoPositions.Big_TopOut;

          this.InitializeComponent();

          //Transforms
          m_bgBackTransform = new TranslateTransform();
          // Starts at half the travel range, which centres the back layer; UpdateImagePositions
          // replaces these values once the control is visible and sized.
          m_bgBackTransform.X = -0.5 * this.ActualWidth * MOVEMENT_FACTOR;
          m_bgBackTransform.Y = -0.5 * this.ActualHeight * MOVEMENT_FACTOR;
          bgBack.RenderTransform = m_bgBackTransform;
      }
      /// <summary>
      /// Runs only while visible. Both layers get 1.25 times the new size, e.g. 800 x 600 becomes
      /// 1000 x 750, and then the back-layer offset is recomputed for that size.
      /// </summary>
      private void UpdateImageSizes(Size currentControlSize)
      {
          if (this.IsVisible)
          {
              //Overlay
              bgBack.Width = utils.EnsureDoubleVal(currentControlSize.Width * OVERLAY_SIZE_FACTOR);
              bgBack.Height = utils.EnsureDoubleVal(currentControlSize.Height * OVERLAY_SIZE_FACTOR);

              //Background
              bgGrid.Width = utils.EnsureDoubleVal(currentControlSize.Width * OVERLAY_SIZE_FACTOR);
              bgGrid.Height = utils.EnsureDoubleVal(currentControlSize.Height * OVERLAY_SIZE_FACTOR);

              //Update position
              UpdateImagePositions();
          }
      }
      /// <summary>
      /// Resizes the layers first, then rebuilds the logo storyboard without animation, because the
      /// big layouts are centred on ActualWidth and ActualHeight.
      /// </summary>
      private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
      {
          //Update sizes
          UpdateImageSizes(e.NewSize);

          //Logo
          UpdateLogoPosition(false);
      }
      /// <summary>
      /// Applies the sizes and the layout at load using the current size; both steps do nothing
      /// while the control is not visible.
      /// </summary>
      private void UserControl_Loaded(object sender, RoutedEventArgs e)
      {
          UpdateImageSizes(new Size(this.ActualWidth, this.ActualHeight));

          //Logo
          UpdateLogoPosition(false);
      }
      /// <summary>
      /// Maps a pointer fraction p to the offset (p - 1) * size * 0.25. On an 800 wide control, p =
      /// 0 gives -200, p = 0.5 gives -100 and p = 1 gives 0, so the 1000 wide back layer spans the
      /// full width while the pointer is inside.
      /// </summary>
      private void UpdateImagePositions()
      {
          m_bgBackTransform.X = utils.EnsureDoubleVal((m_fPercentageX - 1) * this.ActualWidth * MOVEMENT_FACTOR);
          m_bgBackTransform.Y = utils.EnsureDoubleVal((m_fPercentageY - 1) * this.ActualHeight * MOVEMENT_FACTOR);
      }
      /// <summary>
      /// The owner must forward its mouse events here. The position is taken relative to this
      /// control, so a pointer outside it gives fractions below 0 or above 1.
      /// </summary>
      public void UpdateOnMouseMove(MouseEventArgs e)
      {
          Point mousePosition = e.GetPosition(this);

          m_fPercentageX = mousePosition.X / this.ActualWidth;
          m_fPercentageY = mousePosition.Y / this.ActualHeight;

          UpdateImagePositions();
      }

      //Logo positions
      private void logoStoryboard_completed(object sender, EventArgs e)
      {
          // Cleared before the callback runs, so a callback that calls GotoPosition starts a fresh
          // storyboard instead of meeting the running-animation checks in UpdateLogoPosition.
          m_activeAnimation = null;

          //while a call is the last in the queue, invoke it after the finishing the Storyboard
          if (m_nextOnLogoPositionChangedCallback != null)
          {
              // The field is emptied before the call, so a callback that queues a new one through
              // GotoPosition keeps it.
              EventHandler callback = m_nextOnLogoPositionChangedCallback;
              m_nextOnLogoPositionChangedCallback = null;
              callback(this, null);
          }
      }
      /// <summary>
      /// Icon target for the current position. On an 800 x 600 control, Big_MainMenu gives left
      /// (800 - 114) / 2 = 343, top 122.5 and width 114; Big_TopOut keeps that left with top -114;
      /// Small_ActiveWizard gives (4, 4) and width 28 whatever the size.
      /// </summary>
      private IconTransformValues getUpdatedIconTransformValues()
      {
          IconTransformValues vals = null;
          switch (m_currentPosition)
          {
              case LogoPositions.Big_MainMenu:
                  vals = new IconTransformValues((this.ActualWidth - ICON_ORIGINAL_WIDTH) / 2.0, (this.ActualHeight - ICON_HEIGHT_OFFSET) * MAIN_MENU_TOP_OFFSET_FACTOR, ICON_ORIGINAL_WIDTH);
                  break;
              case LogoPositions.Big_TopOut:
                  vals = new IconTransformValues((this.ActualWidth - ICON_ORIGINAL_WIDTH) / 2.0, TOP_OUT_Y_POS, ICON_ORIGINAL_WIDTH);
                  break;
              case LogoPositions.Small_ActiveWizard:
                  vals = new IconTransformValues(ICON_SMALL_OFFSET.X, ICON_SMALL_OFFSET.Y, ICON_SMALL_WIDTH);
                  break;
              default:
                  // Any LogoPositions value without a case here ends up in this throw, so a new
                  // enum member needs a case in both value getters.
                  throw new NotImplementedException("Missing values for logo position: " + m_currentPosition);
          }

          return vals;
      }
      /// <summary>
      /// Font target, laid out relative to the icon. In Big_MainMenu on 800 x 600 the left is (800
      /// - 448) / 2 = 176 and the top is 122.5 + 110 = 232.5. In Small_ActiveWizard the left is 28
      /// + 2 * 4 = 36, past the small icon with the same gap on both sides, with top 2 and width
      /// 155.
      /// </summary>
      private IconTransformValues getUpdatedFontTransformValues()
      {
          IconTransformValues vals = null;
          switch (m_currentPosition)
          {
              case LogoPositions.Big_MainMenu:
                  vals = new IconTransformValues((this.ActualWidth - FONT_ORIGINAL_WIDTH) / 2.0, (this.ActualHeight - ICON_HEIGHT_OFFSET) * MAIN_MENU_TOP_OFFSET_FACTOR + ICON_HEIGHT_OFFSET, FONT_ORIGINAL_WIDTH);
                  break;
              case LogoPositions.Big_TopOut:
                  vals = new IconTransformValues((this.ActualWidth - FONT_ORIGINAL_WIDTH) / 2.0, TOP_OUT_Y_POS, FONT_ORIGINAL_WIDTH);
                  break;
              case LogoPositions.Small_ActiveWizard:
                  vals = new IconTransformValues(ICON_SMALL_WIDTH + ICON_SMALL_OFFSET.X*2.0, FONT_SMALL_X_OFFSET, FONT_SMALL_WIDTH);
                  break;
              default:
                  throw new NotImplementedException("Missing values for logo position: " + m_currentPosition);
          }

          return vals;
      }
      /// <summary>
      /// Target opacity for bgLighter: 0.35 only in the wizard layout, fully transparent otherwise.
      /// </summary>
      private double getLighterOpacity()
      {
          if (m_currentPosition == LogoPositions.Small_ActiveWizard)
              return 0.35;

          return 0.0;
      }
      /// <summary>
      /// Target opacity for logoFontPelmerel: hidden in the wizard layout, shown in both big
      /// layouts.
      /// </summary>
      private double getPelmerelFontOpacity()
      {
          if (m_currentPosition == LogoPositions.Small_ActiveWizard)
              return 0.0;

          return 1.0;
      }
      /// <summary>
      /// Returns null when the control is not visible, which leaves UpdateLogoPosition with no
      /// storyboard to begin.
      /// </summary>
      private Storyboard getUpdatedStoryboardForCurrentPosition(bool bStartAnimation)
      {
          if (!this.IsVisible)
              return null;

          //disable animation when leaving wizard
          double animationTimeMs = ((bStartAnimation && (m_currentPosition != LogoPositions.Big_TopOut)) ? (STORYBOARD_DURATION_MS) : 0);
          
          //Speed is higher when entering an active wizard
          if (m_currentPosition == LogoPositions.Small_ActiveWizard)
              animationTimeMs /= 4.0;

          // Resulting durations: 600 ms for an animated move to Big_MainMenu, 600 / 4 = 150 ms to
          // Small_ActiveWizard, and 0 for Big_TopOut or when bStartAnimation is false, which jumps
          // straight to the end values.
          TimeSpan animationDuration = TimeSpan.FromMilliseconds(animationTimeMs);

          // Big_MainMenu uses the eased resource and the other two layouts the plain one; each is
          // cloned, so the key frames set below change only this copy and not the shared resource.
          Storyboard updatedStoryboard = null;

          if (m_currentPosition != LogoPositions.Big_MainMenu)
              updatedStoryboard = ((Storyboard)this.FindResource("GotoSmallActiveWizardStoryboard")).Clone();
          else
              updatedStoryboard = ((Storyboard)this.FindResource("GotoSmallActiveWizardStoryboardEase")).Clone();

          if (updatedStoryboard != null)
          {
              // Hooked on the clone before it begins, so a queued GotoPosition callback runs when
              // this run completes.
              updatedStoryboard.Completed += new EventHandler(logoStoryboard_completed);
              
              //logo icon
              IconTransformValues values = getUpdatedIconTransformValues();
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[0]).KeyFrames[0].Value = values.width;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[0]).KeyFrames[0].KeyTime = animationDuration;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[0]).Duration = animationDuration;

              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[1]).KeyFrames[0].Value = values.margin;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[1]).KeyFrames[0].KeyTime = animationDuration;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[1]).Duration = animationDuration;

              //logo font
              values = getUpdatedFontTransformValues();
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[2]).KeyFrames[0].Value = values.width;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[2]).KeyFrames[0].KeyTime = animationDuration;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[2]).Duration = animationDuration;

              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[3]).KeyFrames[0].Value = values.margin;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[3]).KeyFrames[0].KeyTime = animationDuration;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[3]).Duration = animationDuration;

              //bg
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[4]).KeyFrames[0].Value = getLighterOpacity();
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[4]).KeyFrames[0].KeyTime = animationDuration;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[4]).Duration = animationDuration;

              //fade out the brand lettering to show font
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[5]).KeyFrames[0].Value = values.width;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[5]).KeyFrames[0].KeyTime = animationDuration;
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[5]).Duration = animationDuration;

              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[6]).KeyFrames[0].Value = values.margin;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[6]).KeyFrames[0].KeyTime = animationDuration;
              ((ThicknessAnimationUsingKeyFrames)updatedStoryboard.Children[6]).Duration = animationDuration;

              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[7]).KeyFrames[0].Value = getPelmerelFontOpacity();
              ((DoubleAnimationUsingKeyFrames)updatedStoryboard.Children[7]).KeyFrames[0].KeyTime = animationDuration;

              // The key frames above rely on the resource's children being in this order: 0-1 icon
              // width and margin, 2-3 font width and margin, 4 bgLighter opacity, 5-7 the Pelmerel
              // lettering; any other order drives the wrong properties or fails the casts.
              Storyboard.SetTarget(updatedStoryboard.Children[0], logoIcon);
              Storyboard.SetTarget(updatedStoryboard.Children[1], logoIcon);

              Storyboard.SetTarget(updatedStoryboard.Children[2], logoFont);
              Storyboard.SetTarget(updatedStoryboard.Children[3], logoFont);

              Storyboard.SetTarget(updatedStoryboard.Children[4], bgLighter);

              Storyboard.SetTarget(updatedStoryboard.Children[5], logoFontPelmerel);
              Storyboard.SetTarget(updatedStoryboard.Children[6], logoFontPelmerel);
              Storyboard.SetTarget(updatedStoryboard.Children[7], logoFontPelmerel);
          }

          // The storyboard's own duration is set to the same value, so its Completed event, and
          // with it any queued callback, comes when the key frames end.
          if (updatedStoryboard != null)
              updatedStoryboard.Duration = animationDuration;

          return updatedStoryboard;
      }
      /// <summary>
      /// If an animation is running and the current position is the wizard layout, the running one
      /// is kept; otherwise it is stopped and a storyboard built for the current position begins,
      /// so the latest position wins.
      /// </summary>
      private void UpdateLogoPosition(bool bStartAnimation)
      {
          if (m_activeAnimation != null && m_currentPosition == LogoPositions.Small_ActiveWizard)
              return;

          if (m_activeAnimation != null)
              m_activeAnimation.Stop();

          m_activeAnimation = getUpdatedStoryboardForCurrentPosition(bStartAnimation);
          if (m_activeAnimation != null)
              m_activeAnimation.Begin();
      }
      public LogoPositions CurrentLogoPosition
      {
          get { return m_currentPosition; }
          // Setting applies the layout without animation, through the same path GotoPosition uses,
          // and then notifies listeners.
          set
          {
              m_currentPosition = value;
              UpdateLogoPosition(false);

              firePropertyChanged("CurrentLogoPosition");
          }
      }
      /// <summary>
      /// Animated move. The callback replaces any earlier queued one and runs only from the
      /// Completed handler, so it runs only once a storyboard started here completes; the position
      /// is stored first because the storyboard reads it.
      /// </summary>
      public void GotoPosition(LogoPositions position, EventHandler nextOnLogoPositionChangedCallback)
      {
          m_currentPosition = position;
          m_nextOnLogoPositionChangedCallback = nextOnLogoPositionChangedCallback;
          UpdateLogoPosition(true);
      }
   }
}
