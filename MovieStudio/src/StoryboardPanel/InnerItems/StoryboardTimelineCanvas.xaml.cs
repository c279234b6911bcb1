/*
 * Draws a ruler along the storyboard, with evenly spaced tick marks shifted by a scroll offset and
 * a taller, labelled tick at every item boundary. UpdateItems fills a sorted list of boundary
 * times from the timeline items, and SetOffset stores the scroll offset. Both schedule a repaint,
 * and OnRender turns the offset and the list into ticks and time labels.
 */
using Ash_Lang2;
using MovieStudio.Classes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.StoryboardPanel.InnerItems
{
    public class StoryboardTimelineCanvas : Canvas
    {
        double m_fOffset = 0f;
        /// <summary>
        /// Number of minor ticks per storyboard item width; every m_fSteps-th tick is a labelled
        /// major tick.
        /// </summary>
        double m_fSteps = 10;
        /// <summary>
        /// Boundary times in seconds; entry k labels the major tick at the left edge of item slot
        /// k.
        /// </summary>
        List<double> m_itemEndTimes = new List<double>();
        Pen renderPen;

        public StoryboardTimelineCanvas()
        {
            this.renderPen = (Pen)TryFindResource("TimelineCanvasFontPen");
            this.ClipToBounds = true;

            this.m_fOffset = 0f;
            this.m_fSteps = 10;

            this.SnapsToDevicePixels = true;
        }

        ~StoryboardTimelineCanvas()
        {
            this.m_itemEndTimes.Clear();
        }

        /// <summary>
        /// Passing false stores the offset without a repaint, so the caller can repaint later.
        /// </summary>
        public void SetOffset(double fValue, bool bDoRedraw = true)
        {
            this.m_fOffset = fValue;
            if (bDoRedraw)
                this.InvalidateVisual();
        }

        public void UpdateItems(IList items)
        {
            this.m_itemEndTimes.Clear();

            if (items != null)
            {
                this.m_itemEndTimes.AddRange(
                    MovieStudio.TimelinePanel.TimelineUtils.CreateSortedTimestampListFromTimelineItems(items,
                    false, true, true));
                // Makes the list start at time 0 so the first major tick always reads zero; an
                // empty result becomes just [0].
                if((this.m_itemEndTimes.Count < 1 || this.m_itemEndTimes[0] > 0))
                {
                    this.m_itemEndTimes.Insert(0, 0);
                }
            }

            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            #region Avoid drawing in designer mode
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            #endregion

            #region Get information and settings
            double fWidthReserved = this.ActualWidth;
            double fHeight = this.ActualHeight;
            #endregion

            if (fWidthReserved > 0)
            {
                #region Prepare langauge support
                string strLang = "en-us";
                if (AshLangManager.CurrentLanguage != null)
                    strLang = AshLangManager.CurrentLanguage.FullID;
                #endregion

                #region Get first item
                // Example: an item width of 100 gives fStep 10; an offset of 25 gives fStartX
                // (10-5)%10 = 5, and an offset of 30 gives (10-0)%10 = 0 rather than 10.
                double fStep = GlobalDefines.storyboard_item_width / m_fSteps;
                double fStartX = (fStep - (m_fOffset % fStep)) % fStep;

                // Absolute index of the first visible tick, ceil(25/10) = 3 in the example, so
                // loop tick j has absolute index j+n.
                int n = (int)Math.Ceiling(this.m_fOffset / fStep);
                #endregion

                GuidelineSet guidelines = new GuidelineSet();
                // These Y guidelines match the short (6) and long (15) tick heights, so tick ends
                // land on whole pixels.
                guidelines.GuidelinesY.Add(6);
                guidelines.GuidelinesY.Add(15);
                dc.PushGuidelineSet(guidelines);

                #region draw
                int j = 0;
                double lastEndTime = 0f;
                // x is recomputed from j instead of being added to, so rounding error does not
                // build up across the width.
                for (double x = fStartX; x <= fWidthReserved; x = fStartX + (fStep * j))
                {
                    // Avoid pixel snap on panel
                    GuidelineSet guidelinesInner = new GuidelineSet();
                    guidelinesInner.GuidelinesX.Add(x);
                    dc.PushGuidelineSet(guidelinesInner);

                    // Draw
                    int i = -1;
                    // divResult is the item slot index, and a zero remainder i marks a major tick.
                    int divResult = Math.DivRem(j + n, (int)m_fSteps, out i);
                    if (i == 0)
                    {
                        dc.DrawLine(renderPen, new Point(x, 0), new Point(x, 15));

                        // Get time in index
                        double fTime = 0f;
                        if (divResult < this.m_itemEndTimes.Count)
                        {
                            fTime = this.m_itemEndTimes[divResult];
                        }
                        else
                        {
                            // Boundaries past the known clips are estimated in default-length
                            // clips after the last known boundary, or after time 0 if none is known.
                            int nKnown = this.m_itemEndTimes.Count;
                            double fBase = nKnown > 0 ? this.m_itemEndTimes[nKnown - 1] : 0;
                            // Example: with known times [0, 4, 9] and divResult 5, the label is 9
                            // + (5-2) times the default item duration.
                            fTime = fBase + (divResult - Math.Max(nKnown - 1, 0)) *
                                (GlobalDefines.storyboard_item_width / GlobalDefines.storyboard_default_pixel_per_seconds);
                        }
                        lastEndTime = fTime;

                        string strText = utils.FormatTimeString(fTime);
                        FormattedText text = utils.createTextObject(strText, strLang, 8, renderPen.Brush);
                        // Centres the label horizontally on the tick and places it 3 px above the
                        // bottom edge.
                        dc.DrawText(text, new Point(x - text.Width/2, fHeight - text.Height - 3));
                    }
                    else
                    {
                        dc.DrawLine(renderPen, new Point(x, 0), new Point(x, 6));
                    }
                    // End draw

                    dc.Pop();
                    // Moves to the next tick after its own guideline set has been popped.
                    j++;
                }
                // Pops the outer Y guideline set that was pushed before the loop.
                dc.Pop();
                #endregion
            }
        }
    }
}
