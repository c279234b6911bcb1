/*
 * Lets the user edit a pan-and-zoom effect on a single picture item. Two draggable overlay
 * rectangles mark the start and end crop over the displayed image, a preset list can fill both
 * rectangles, and background colour, shadow and duration can also be changed. Callers use
 * executeDialog, which copies the item's existing Ken Burns effect (or a new one) into fields,
 * loads the image and shows the window modally. While the window is open, overlay moves, preset
 * picks, resizes and property setters update those fields and restart a 500 ms timer; its tick
 * plays a throwaway item built from the current settings in the preview. On OK the fields are
 * written back, and the effect is added to or removed from the item depending on whether it
 * differs from the defaults.
 */
using System;
using System.Windows;
using Peru;
using MovieStudio.Controls;
using MovieStudio.Classes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using System.Windows.Controls;
using System.Drawing;
using MovieStudio.Interop.ItemData;
using System.Windows.Media;
using System.Threading;
using System.Windows.Media.Imaging;
using MovieStudio.Classes.KenBurns;
using System.Windows.Threading;
using MovieStudio.Properties;
using Ash_Lang2.Interop;

namespace MovieStudio.Dialogs
{
    public partial class KenBurnsDialog : BaseWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced by the item's duration in executeDialog. The Duration setter keeps it at or
        /// above MinItemLength.
        /// </summary>
        private double m_fDuration = GlobalDefines.MinItemLength;
        private MovieStudioColor m_backgroundColor = new MovieStudioColor(1, 1, 1, 1);

        /// <summary>
        /// Chooses 16:9 rather than 4:3 for the display border ratio, the overlay rectangles and
        /// the preview aspect.
        /// </summary>
        private Boolean m_bIs169 = false;
        private PictureItemData m_pictureData = null;
        /// <summary>
        /// True when executeDialog found a Ken Burns effect already on the item. On OK this decides
        /// whether an unchanged effect is removed or a changed one is added.
        /// </summary>
        private bool m_bKenBurnsEffectAlreadyInItemData = false;
        /// <summary>
        /// Either the effect taken from the item or a new one. It is only written to after the
        /// dialog returns OK, so cancelling leaves the item untouched.
        /// </summary>
        private KenBurnsVideoEffect m_kenBurnsEffect = null;
        /// <summary>
        /// Start and end rects are normalised to the displayed picture (0..1 of its width and
        /// height), with x measured from the right edge; see convertControlToRect.
        /// </summary>
        private MovieStudioRect m_startRect;
        private MovieStudioRect m_endRect;
        private bool m_bShadowEnabled = false;
        private bool m_bBackgroundEnabled = false;

        /// <summary>
        /// Presets loaded in the constructor and bound to the list box through DataContext.
        /// </summary>
        public List<MovieStudio.Classes.KenBurns.KenBurnsEffect> KenBurnsEffectItems { get; private set; }

        /// <summary>
        /// Debounce timer that coalesces many rapid changes into one preview rebuild.
        /// </summary>
        readonly DispatcherTimer m_updatePreviewTimer = null;

        public event PropertyChangedEventHandler PropertyChanged;

        public KenBurnsDialog()
        {
            InitializeComponent();
            // Binding against the dialog itself is what lets the XAML reach KenBurnsEffectItems,
            // BackgroundColor, IsShadowEnabled, IsBackgroundEnabled and Duration.
            DataContext = this;

            Resizable = true;
            ResizeBorderSize = 5;
            TopMovableArea = 95;
            HelpTopic = GlobalDefines.HelpIDKenBurnsDialog;
            this.Loaded += KenBurnsDialog_Loaded;
            this.SizeChanged += KenBurnsDialog_SizeChanged;
            this.ContentRendered += KenBurnsDialog_ContentRendered;

            m_updatePreviewTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(500),
                IsEnabled = false,
            };
            m_updatePreviewTimer.Tick += m_updatePreviewTimer_Tick;

            // Both overlays share one handler, because any move recomputes both rects.
            startOverlayRectangle.PropertyChanged += startOverlayRectangle_PropertyChanged;
            endOverlayRectangle.PropertyChanged += startOverlayRectangle_PropertyChanged;

            MovieStudio.Classes.KenBurns.KenBurnsEffectManager factoryManager = new MovieStudio.Classes.KenBurns.KenBurnsEffectManager();
            factoryManager.loadFromResource();

            KenBurnsEffectItems = new List<KenBurnsEffect>();
            foreach (KenBurnsEffect item in factoryManager)
            {
                // Reset presets are moved to the front of the list. If there are several, each one
                // inserted goes before the previous, so their relative order is reversed.
                if (item.DoResetBackground == true)
                {
                    KenBurnsEffectItems.Insert(0, item);
                    continue;
                }
                KenBurnsEffectItems.Add(item);
            }
            firePropertyChanged("KenBurnsEffectItems");

        }

        /// <summary>
        /// Timer call to update the preview in the dialog
        /// </summary>
        private void TriggerUpdateItemData()
        {
            // Stop then Start restarts the 500 ms interval. For example, three changes 100 ms
            // apart produce a single tick 500 ms after the last change.
            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
                m_updatePreviewTimer.Start();
            }
        }

        /// <summary>
        /// Update the preview when the timer ticks
        /// </summary>		
        void m_updatePreviewTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot, so the preview is rebuilt once per burst of
            // changes.
            m_updatePreviewTimer.Stop();
            updatePreviewItemData();
        }

        void startOverlayRectangle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Position"))
            {
                // Both overlays are measured against startDisplayBorder, the only picture element,
                // so both rects share one coordinate space.
                convertControlToRect(startOverlayRectangle, startDisplayBorder, ref m_startRect);
                convertControlToRect(endOverlayRectangle, startDisplayBorder, ref m_endRect);

                TriggerUpdateItemData();
            }
        }

        /// <summary>
        /// Overlay positions are only set once content has rendered, because convertRectToControl
        /// needs the actual sizes and screen positions of the laid-out elements.
        /// </summary>
        void KenBurnsDialog_ContentRendered(object sender, EventArgs e)
        {
            // set position of the rectangle controls
            convertRectToControl(m_startRect, startDisplayBorder, startOverlayRectangle);
            convertRectToControl(m_endRect, startDisplayBorder, endOverlayRectangle);
      
        }

        void KenBurnsDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            updateControls();
        }

        private void updateControls()
        {
            // Skips work while the window is hidden, for example during SizeChanged before the
            // first show, when the measured positions are not meaningful yet.
            if (this.IsVisible)
            {
                // The aspect must be recalculated before the overlays are placed, since their
                // pixel size is derived from the display border's size.
                updateAspect();

                // set position of the rectangle controls
                convertRectToControl(m_startRect, startDisplayBorder, startOverlayRectangle);
                convertRectToControl(m_endRect, startDisplayBorder, endOverlayRectangle);

                TriggerUpdateItemData();
            }
        }

        void KenBurnsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Hooked here rather than in the constructor, so the rects are captured from the
            // overlays when the window closes with OK.
            Closing += KenBurnsDialog_Closing;

            // The preview must be initialised before any timer tick calls PlayItemDatas on it.
            Preview.Init(MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder(), null, false);

            Preview.LoopContent = true;

            title.Data.Title = Lang._("MovieStudio.KenBurnsDialog.header.Title", "Edit Ken Burns effect");
            title.Data.DisplayDescription = true;
            title.Data.Description = Lang._("MovieStudio.KenBurnsDialog.header.Description", "Select a start and end position for your Ken Burns effect.");

            utils.SetColorPickerTexts(colorPicker);

            TimestampStackPanel.Label = Lang._("MovieStudio.KenBurnsDialog.Duration", "Duration:");
        }

        void KenBurnsDialog_Closing(object sender, CancelEventArgs e)
        {
            // Only an accepted dialog commits the overlays' final positions to m_startRect and
            // m_endRect, which executeDialog then copies into the effect.
            if (DialogResult == true)
            {
                // save the rect values
                convertControlToRect(startOverlayRectangle, startDisplayBorder, ref m_startRect);
                convertControlToRect(endOverlayRectangle, startDisplayBorder, ref m_endRect);
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // A fresh one-shot timer per state change defers updateControls by 250 ms, giving
            // layout time to settle after minimise, maximise or restore before the overlays are
            // repositioned.
            var timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(250) };

            timer.Tick += (sender, args) =>
            {
                var thisTimer = sender as DispatcherTimer;
                if (thisTimer != null) thisTimer.Stop();

                updateControls();
            };
            timer.Start();
        }

        private void updatePreviewItemData()
        {
            // A separate item is built so the real picture data is not modified by the preview.
            // Duration is capped at 5, so an 8-second item previews as 5 seconds while 3 seconds
            // stays 3.
            PictureItemData pid = new PictureItemData()
            {
                URI = m_pictureData.URI,
                StartTime = 0,
                Duration = Math.Min(m_fDuration, 5),
            };

            KenBurnsVideoEffect kenBurns = new KenBurnsVideoEffect()
            {
                StartRect = m_startRect,
                EndRect = m_endRect,
            };

            // Mirrors the commit logic in executeDialog, so the preview shows exactly what OK
            // would store.
            if (m_bBackgroundEnabled)
            {
                kenBurns.ShadowEnabled = m_bShadowEnabled;
                kenBurns.BackgroundColor = m_backgroundColor;
            }
            else
            {
                kenBurns.ShadowEnabled = false;
                kenBurns.BackgroundColor = new MovieStudioColor(0, 0, 0, 0);      // important set alpha to 0, to remove background
            }

            pid.AddEffect(kenBurns);

            // try to set selected item in factory list
            KenBurnsEffect foundEffect = null;
            // The first preset whose rects match the current ones is chosen. If none matches,
            // foundEffect stays null, which clears the list selection.
            foreach (KenBurnsEffect factoryEffect in KenBurnsEffectItems)
            {
                if (factoryEffect != null && factoryEffect.Matches(m_startRect, m_endRect))
                {
                    foundEffect = factoryEffect;
                    break;
                }
            }
            // Selection is posted to the dispatcher rather than set directly. Changing it raises
            // ListBox_SelectionChanged, which loads that preset's (matching) rects and restarts
            // the timer.
            Dispatcher.BeginInvoke((Action<KenBurnsEffect>)( (_eff) => {this.effectsListBox.SelectedItem = _eff; } ), foundEffect);


            // update item data for preview and start playback
            List<ItemData> itemDatas = new List<ItemData>() { pid };

            // Aspect is set before playback so the preview's first frame already uses the right
            // display ratio.
            Preview.SetDisplayAspect(m_bIs169);
            Preview.PlayItemDatas(itemDatas, 0d);
        }

        public override bool HandleShowModal()
        {
            // Blocks the base modal path; the dialog must be shown through executeDialog so its
            // fields are filled first.
            throw new NotImplementedException("use \"executeDialog\" instead");
        }

        /// <summary>
        /// Hide base method and throw an exception
        /// </summary>
        /// <returns>nothing</returns>
        public new bool ShowDialog()
        {
            throw new NotImplementedException("use \"executeDialog\" instead");
        }

        /// <summary>
        /// Execute the dialog and return whether it was aborted or should be executed
        /// </summary>
        /// <param name="pictureData">the data to operate the created kenburns effects on</param>
        /// <param name="bIs169">States whether we are dealing with 16:9 or 4:3</param>
        /// <returns>true => OK, false => Cancel</returns>
        public bool executeDialog(Window parent, PictureItemData pictureData, bool bIs169)
        {
            // A null item returns false at once, the same result as Cancel, and no window is
            // shown.
            if (pictureData == null)
            {
                return false;
            }
            m_pictureData = pictureData;

            // search for existing kenburns effect
            int cntEff = m_pictureData.EffectCount;
            // Only the first Ken Burns effect on the item is edited; any further ones are left as
            // they are.
            for (int effectIdx = 0; effectIdx < cntEff; effectIdx++)
            {
                m_kenBurnsEffect = m_pictureData.GetEffect(effectIdx) as MovieStudio.Interop.ItemData.KenBurnsVideoEffect;
                if (m_kenBurnsEffect != null)
                {
                    m_bKenBurnsEffectAlreadyInItemData = true;
                    break;
                }
            }
            // if item does not contain a kenburns effect create one
            if (m_kenBurnsEffect == null)
            {
                m_bKenBurnsEffectAlreadyInItemData = false;
                m_kenBurnsEffect = new MovieStudio.Interop.ItemData.KenBurnsVideoEffect();
            }

            m_bIs169 = bIs169;
            //info: "clip" uses "duration", as "outpoint" is always 0 for images
            m_fDuration = m_pictureData.Duration;
            // Pushes the item's duration to the timestamp control; its change event later writes
            // back through the Duration property.
            TimestampStackPanel.HandleUpdateTimes(m_fDuration, false);

            // update the "marching ants" overlay controls
            startOverlayRectangle.Is169 = m_bIs169;
            endOverlayRectangle.Is169 = m_bIs169;

            // set the rects from effect data
            m_startRect = m_kenBurnsEffect.StartRect;
            m_endRect = m_kenBurnsEffect.EndRect;
            m_backgroundColor = m_kenBurnsEffect.BackgroundColor;
            m_bShadowEnabled = m_kenBurnsEffect.ShadowEnabled;

            // QScaler BgImageSupport, Add support for background and shadow parameters.
            m_bBackgroundEnabled = !MovieStudioColorUtils.IsDefaultColor(m_backgroundColor);
            if (m_bBackgroundEnabled)
            {
                m_backgroundColor = m_kenBurnsEffect.BackgroundColor;
            }
            else
            {
                // With the background disabled, alpha is forced to 1 so the picker shows an opaque
                // colour if the user enables the background later. The stored effect is unchanged
                // until OK.
                m_backgroundColor.a = 1;
            }
            firePropertyChanged("BackgroundColor");

            // try to load image, returns false if it fails, and in that case return false
            if (!loadImageToPreview(m_pictureData.URI))
            {
                // A failed load shows a message and returns false without opening the dialog,
                // leaving the item unchanged.
                MessageDialog.Show(Lang._("MovieStudio.KenBurnsDialog.NoImageLoaded", "Could not load the picture from file. Maybe another application blocks the access."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            // The block below runs only when ShowModal reports OK. The rects it reads were
            // refreshed by KenBurnsDialog_Closing.
            if (ShowModal(parent) == true)
            {
                // save new changes that are allowed to restore if dialog is aborted
                m_pictureData.Duration = m_fDuration;
                m_kenBurnsEffect.StartRect = m_startRect;
                m_kenBurnsEffect.EndRect = m_endRect;

                // QScaler BgImageSupport, Add support for background and shadow parameters.
                if (m_bBackgroundEnabled)
                {
                    m_kenBurnsEffect.ShadowEnabled = m_bShadowEnabled;
                    m_kenBurnsEffect.BackgroundColor = m_backgroundColor;
                }
                else
                {
                    m_kenBurnsEffect.ShadowEnabled = false;
                    m_kenBurnsEffect.BackgroundColor = new MovieStudioColor(0, 0, 0, 0);      // important set alpha to 0, to remove background
                }

                // if item had a kenburns effect attached check to remove said effect if applicable
                bool bEffectChanged = IsChangedKenBurnsEffect(m_kenBurnsEffect);
                if (m_bKenBurnsEffectAlreadyInItemData)
                {
                    if (!bEffectChanged)
                    {
                        //Delete unnecessary item
                        int EffectCount = m_pictureData.EffectCount;
                        // Removes the first Ken Burns effect equal to the edited one on rects,
                        // colour and shadow. In practice that is m_kenBurnsEffect itself, which
                        // was taken from this list.
                        for (int effectIdx = 0; effectIdx < EffectCount; effectIdx++)
                        {
                            KenBurnsVideoEffect _tmpEffect = m_pictureData.GetEffect(effectIdx) as KenBurnsVideoEffect;
                            if (_tmpEffect != null && utils.IsEqualMovieStudioRect(_tmpEffect.StartRect, m_kenBurnsEffect.StartRect) && utils.IsEqualMovieStudioRect(_tmpEffect.EndRect, m_kenBurnsEffect.EndRect) && MovieStudioColorUtils.IsEqualColor(_tmpEffect.BackgroundColor, m_kenBurnsEffect.BackgroundColor) && _tmpEffect.ShadowEnabled == m_kenBurnsEffect.ShadowEnabled)
                            {
                                m_pictureData.RemoveEffect(effectIdx);
                                break;
                            }
                        }
                    }
                }
                // if this item has no ken burns effect attached and the selected ken burns effect is a different than default one add ken burns effect
                else if (bEffectChanged)
                {
                    // A new, non-default effect is attached only on OK. A default one is never
                    // added.
                    m_pictureData.AddEffect(m_kenBurnsEffect);
                }
            }

            // Returns true only when DialogResult is exactly true; false and null both give false.
            if (DialogResult == true && DialogResult != null)
                return true;
            else
                return false;
        }

        static bool IsChangedKenBurnsEffect(KenBurnsVideoEffect effect)
        {
            if (effect == null)
                return false;

            // An effect is unchanged only when both rects are default, the colour is default and
            // the shadow is off; any one difference makes it count as changed.
            if (utils.IsDefaultMovieStudioRect(effect.StartRect) && utils.IsDefaultMovieStudioRect(effect.EndRect) && MovieStudioColorUtils.IsDefaultColor(effect.BackgroundColor) && !effect.ShadowEnabled)
                return false;

            return true;
        }

        /// <summary>
        /// Compute the rect to set in the iteM
        /// </summary>
        /// <param name="control">the overlay control</param>
        /// <param name="pictureElement">is the element that shows the picture in the overlay</param>
        /// <param name="rect">out value, normalized values of the size/positon of overlay control</param>
        void convertControlToRect(KenBurnsOverlayRectangle control, FrameworkElement pictureElement, ref MovieStudioRect rect)
        {
            // convert the screen rect of "control" to the coordinate system of "pictureElement"
            var dlgCanvas = control.Parent as FrameworkElement;
            // Both points are mapped into the overlay's parent, so their difference is the
            // overlay's offset from the picture's top-left corner, independent of window position.
            System.Windows.Point windowCoordsStart = dlgCanvas.PointFromScreen(pictureElement.PointToScreen(new System.Windows.Point(0, 0)));
            System.Windows.Point windowCoordsControl = dlgCanvas.PointFromScreen(control.PointToScreen(new System.Windows.Point(0, 0)));

            double pictureWidth = pictureElement.ActualWidth;
            double pictureHeight = pictureElement.ActualHeight;
            rect.w = control.ActualWidth / pictureWidth;
            rect.h = control.ActualHeight / pictureHeight;
            // x is mirrored from the right edge. For example, a 400 px wide picture with a 200 px
            // overlay 100 px from its left gives w = 0.5 and x = 1 - 0.25 - 0.5 = 0.25.
            rect.x = 1f - (windowCoordsControl.X - windowCoordsStart.X) / pictureWidth - rect.w;
            rect.y = (windowCoordsControl.Y - windowCoordsStart.Y) / pictureHeight;
        }

        /// <summary>
        /// Convert "rect" to "control"
        /// </summary>
        /// <param name="rect">[in] normalized values of overlay</param>
        /// <param name="pictureElement">[in] image</param>
        /// <param name="control">[out] set rect to control</param>
        void convertRectToControl(MovieStudioRect rect, FrameworkElement pictureElement, KenBurnsOverlayRectangle control)
        {
            var dlgCanvas = control.Parent as FrameworkElement;

            // Same screen round-trip as convertControlToRect, so the two conversions invert each
            // other for a given layout.
            System.Windows.Point windowCoordsStart = dlgCanvas.PointFromScreen(pictureElement.PointToScreen(new System.Windows.Point(0, 0)));

            double pictureWidth = pictureElement.ActualWidth;
            double pictureHeight = pictureElement.ActualHeight;

            control.Width = rect.w * pictureWidth;
            control.Height = rect.h * pictureHeight;
            // Inverse of the mirrored x. With x = 0.25, w = 0.5 and width 400, the left margin is
            // (1 - 0.25 - 0.5) * 400 = 100 px past the picture's origin.
            control.Margin = new Thickness((1f - rect.x - rect.w) * pictureWidth + windowCoordsStart.X, rect.y * pictureHeight + windowCoordsStart.Y, 0, 0);
        }

        /// <summary>
        /// Recalc display border width to height ratio
        /// </summary>
        /// <param name="backBorder"></param>
        /// <param name="displayBorder"></param>
        void updateAspect(FrameworkElement backBorder, FrameworkElement displayBorder)
        {
            // 70%
            var availableWidth = backBorder.ActualWidth * 0.7;
            var availableHeight = backBorder.ActualHeight * 0.7;

            // With a 1000 x 500 back border and 16:9, the available area is 700 x 350. The code
            // gives 350 * 16 / 9 ≈ 622 as the width (below the 700 cap) and 622 / (16/9) = 350 as
            // the height.
            var factor = m_bIs169 ? 16.0 / 9 : 4.0 / 3;

            var newHeight = availableHeight * factor;
            // When the ratio-scaled size would exceed the available width, the width is capped and
            // the height is derived from it, so the border keeps its ratio.
            if (newHeight > availableWidth)
            {
                newHeight = availableWidth;
            }

            var newWidth = newHeight / factor;
            // newHeight holds the horizontal extent and newWidth the vertical one, despite their
            // names.
            displayBorder.Width = newHeight;
            displayBorder.Height = newWidth;
        }

        /// <summary>
        /// Update the aspect of the start display border
        /// </summary>
        void updateAspect()
        {
            updateAspect(positionBackBorderStart, startDisplayBorder);
        }

        /// <summary>
        /// Try to load image with freeimage
        /// </summary>
        /// <returns>whether it could be loaded</returns>
        private bool loadImageToPreview(Peru.Uri pictureUri)
        {
            bool bRetVal = false;

            try
            {
                // Any exception from loading, of whatever type, is turned into a false result
                // here.
                BitmapSource bmpSource = MovieStudio.Classes.utils.LoadImageWithFreeImage(pictureUri, false);

                startPositionImage.Source = bmpSource;

                bRetVal = true;
            }
            catch (Exception)
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection (no added items, for example when the selection is set to null) leaves
            // the current rects untouched.
            if (e.AddedItems.Count > 0)
            {
                // set start and end rect from predifined item
                KenBurnsEffect newEffect = (KenBurnsEffect)e.AddedItems[0];
                m_startRect = newEffect.StartRect;
                m_endRect = newEffect.EndRect;
                
                // if "Reset Effect" update m_bShadowEnabled & m_bBackgroundEnabled
                if (newEffect.DoResetBackground)
                {
                    // These fields are set directly, so no PropertyChanged is raised for
                    // IsShadowEnabled or IsBackgroundEnabled here.
                    m_bShadowEnabled = false;
                    m_bBackgroundEnabled = false;
                }

                // Repositions both overlays to the preset's rects and restarts the preview timer.
                updateControls();
            }
        }

        public void firePropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region properties
        public System.Windows.Media.Color BackgroundColor
        {
            get
            {
                // Maps 0..1 channels to bytes with truncation, so 0.5 becomes 127 rather than 128.
                System.Windows.Media.Color backGroundColor = new System.Windows.Media.Color()
                {
                    A = (byte)(m_backgroundColor.a * 255d),
                    R = (byte)(m_backgroundColor.r * 255d),
                    G = (byte)(m_backgroundColor.g * 255d),
                    B = (byte)(m_backgroundColor.b * 255d),
                };

                return backGroundColor;
            }

            set
            {
                // Dividing by 255 maps bytes back to 0..1. A round trip through the getter can
                // lose up to one step per channel.
                m_backgroundColor.a = value.A / 255d;
                m_backgroundColor.r = value.R / 255d;
                m_backgroundColor.g = value.G / 255d;
                m_backgroundColor.b = value.B / 255d;
                // Each setter restarts the debounce timer before notifying, so bindings and the
                // preview both follow the new value.
                TriggerUpdateItemData();
                firePropertyChanged("BackgroundColor");
            }
        }

        /// <summary>
        /// Shadow enabled state
        /// </summary>
        public bool IsShadowEnabled
        {
            get
            {
                return m_bShadowEnabled;
            }

            set
            {
                m_bShadowEnabled = value;
                TriggerUpdateItemData();
                firePropertyChanged("IsShadowEnabled");
            }
        }

        /// <summary>
        /// Background enabled state
        /// </summary>
        public bool IsBackgroundEnabled
        {
            get
            {
                return m_bBackgroundEnabled;
            }

            set
            {
                m_bBackgroundEnabled = value;
                TriggerUpdateItemData();
                firePropertyChanged("IsBackgroundEnabled");
            }
        }

        /// <summary>
        /// Duration Property, can only be positive
        /// </summary>
        public double Duration
        {
            get
            {
                return m_fDuration;
            }
            set
            {
                // Values below MinItemLength, including zero and negatives, are raised to it.
                m_fDuration = Math.Max(GlobalDefines.MinItemLength, value);
                TriggerUpdateItemData();
                firePropertyChanged("Duration");
            }
        }

        #endregion properties

        private void TimestampStackPanel_OnTimestampChanged(object sender, EventArgs e)
        {
            // Routes edits from the timestamp control through the Duration setter so they are
            // clamped and trigger a preview update.
            Duration = TimestampStackPanel.Timestamp;
        }
    }
}
