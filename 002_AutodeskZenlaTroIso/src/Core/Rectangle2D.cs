/*
 * Axis-aligned rectangle given by an origin corner and a size, which can be scaled by a number
 * from either side.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public struct Rectangle2D
    {
        public Point2d Origin;
        public double Width;
        public double Height;

        public Rectangle2D(double x, double y, double width, double height)
        {
            this.Origin = new Point2d(x, y);
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// The struct arrives as a copy, so the caller's value is unchanged. The origin is scaled
        /// about (0,0) together with the size: (1, 2, 3, 4) times 2 gives (2, 4, 6, 8).
        /// </summary>
        public static Rectangle2D operator *(double sf, Rectangle2D rect)
        {
            rect.Origin *= sf;
            rect.Width *= sf;
            rect.Height *= sf;
            return rect;
        }

        public static Rectangle2D operator *(Rectangle2D rect, double sf)
        {
            rect.Origin *= sf;
            rect.Width *= sf;
            rect.Height *= sf;
            return rect;
        }
    }
}
