/*
 * Draws a time ruler: tick marks spaced by a 1-2-5 step chosen from the current scale, with every
 * tenth tick taller and labelled with its time. setScale stores the scale, recomputes the step and
 * invalidates; setOffset only stores the scroll offset and invalidates, since the step depends on
 * scale alone. OnRender turns the step into a pixel spacing, finds the first tick at or right of
 * the left edge from the offset, and walks right across the canvas width.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ash_Lang2;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
    public class TimelineCanvas : Canvas
    {
        private double m_fOffset;

        private Pen renderPen;
        private Pen darkPen;

        #region Constructors
        public TimelineCanvas()
        {
            this.renderPen = (Pen)this.TryFindResource("TimelineCanvasFontPen");
            this.darkPen = (Pen)this.TryFindResource("TimelineCanvasFontDarkPen");
            this.ClipToBounds = true;

            this.m_fOffset = 0;
            this.m_fScale = 1;
            this.m_fSteps = 10;
            RecalcDividers();
            this.SnapsToDevicePixels = true;
        }
        #endregion
        #region Public impl
        public void setOffset(double fValue)
        {
            this.m_fOffset = fValue;
            this.InvalidateVisual();
        }

        public void setScale(double fValue)
        {
            this.m_fScale = 1.0 * fValue;
            RecalcDividers();
            this.InvalidateVisual();            
        }

        private double m_fScale = 1.0;
        private double m_fSteps = 10;

        private void RecalcDividers()
        {
            // smallest division = 1ms
            // steps should be always 1x steps, 2x steps, 5x steps.
            // we search for the step value which is suitable here only.

            double[] fDivisors = { 1, 2, 5 };

            // The Max keeps the logarithm at zero or above, so i below is never negative and i % 3
            // is a valid index. Example: scale 3 gives 3333.3, log10 is 3.52, times 3 is 10.57,
            // ceiling 11, so divisor 5 and power 10^3, giving steps 5000.
            double fMillis = Math.Max(1, 10000 / m_fScale);

            // since we need something like 1, 2, 5, 10, 20, 50, 100, 200, 500....
            // some logs and pows can help.
            // we do a round calculation
            // if we need 1, 2 ,5 - the log function only should be multiplied by 3.
            int i = (int)Math.Ceiling(Math.Log10(fMillis) * 3);

            this.m_fSteps = fDivisors[i % 3] * Math.Pow(10, Math.Floor(i / 3.0));
        }
        #endregion

        protected override void OnRender(DrawingContext dc)
        {

            base.OnRender(dc);
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            double fWidth = this.ActualWidth;
            double fHeight = this.ActualHeight;


            if (fWidth > 0)
            {
                // Falls back to en-us text formatting when no current language is set.
                string sLanguageID = "en-us";
                if (AshLangManager.CurrentLanguage != null) sLanguageID = AshLangManager.CurrentLanguage.FullID;

                // Pixel distance between neighbouring ticks; scale 3 with steps 5000 gives 15.
                double fStepSize = m_fSteps / 1000 * m_fScale;



                // Screen x of the first tick: offset 25 with step 10 gives 5; the outer modulo
                // turns an exact multiple such as offset 20 into 0 instead of 10.
                double fStartX = (fStepSize - this.m_fOffset % fStepSize) % fStepSize;
                double fCurrentX = fStartX;
                // Index of that first tick counted from time zero (3 for offset 25), so (i +
                // iStartPos) % 10 keeps the labels on the same ticks while scrolling.
                int iStartPos = (int)Math.Ceiling(m_fOffset / fStepSize);

                GuidelineSet guidelineSet = new GuidelineSet();
                guidelineSet.GuidelinesY.Add(4);
                guidelineSet.GuidelinesY.Add(7);
                // Every push here is matched by a Pop: one per tick inside the loop and this outer
                // one after it.
                dc.PushGuidelineSet(guidelineSet);

                for (int i = 0; fCurrentX <= fWidth; i++)
                {

                    guidelineSet = new GuidelineSet();
                    guidelineSet.GuidelinesX.Add(fCurrentX);
                    dc.PushGuidelineSet(guidelineSet);

                    if ((i + iStartPos) % 10 == 0)
                    {


                        dc.DrawLine(
                            renderPen,
                            new Point(fCurrentX, 0),
                            new Point(fCurrentX, 7));

                        // Converts the tick's screen x back to a time by adding the offset and
                        // dividing by the scale.
                        double fMs = (fCurrentX + m_fOffset) / m_fScale;
                        string sText = MovieStudio.Classes.utils.FormatTimeString(fMs);

                        var formattedText = utils.createTextObject(sText, sLanguageID, 8.0, darkPen.Brush);

                        dc.DrawText(
                            formattedText,
                            new Point(fCurrentX - formattedText.Width / 2, fHeight - formattedText.Height - 3)
                            );


                    }
                    else
                    {
                        dc.DrawLine(
                            this.renderPen,
                            new Point(fCurrentX, 0),
                            new Point(fCurrentX, 4));
                    }

                    dc.Pop();

                    // Computed from the start instead of added up, so rounding errors do not build
                    // up over many ticks.
                    fCurrentX = fStartX + fStepSize * i + fStepSize;
                }
                dc.Pop();
            }
        }
    }
}
