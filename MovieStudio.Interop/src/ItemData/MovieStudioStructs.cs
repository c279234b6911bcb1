using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// Colour passed by ref to the engine; each channel is 0.0 to 1.0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MovieStudioColor
    {
        public double a;
        public double r;
        public double g;
        public double b;

        public MovieStudioColor(double a, double r, double g, double b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    /// <summary>
    /// Rectangle passed by ref to the engine, relative to the picture (0,0,1,1 is all of it).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MovieStudioRect
    {
        public double x;
        public double y;
        public double w;
        public double h;

        public MovieStudioRect(double x, double y, double w, double h)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
        }
    }

    /// <summary>
    /// Content alignment passed by ref to the engine; 0, 0.5 and 1 per axis.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MovieStudioAlign
    {
        public double hAlign;
        public double vAlign;

        public MovieStudioAlign(double hAlign, double vAlign)
        {
            this.hAlign = hAlign;
            this.vAlign = vAlign;
        }
    }
}
