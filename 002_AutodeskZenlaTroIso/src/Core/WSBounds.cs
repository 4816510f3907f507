/*
 * Polygon of integer white-space points with a derived bounding box. Both copying constructors
 * build their own list of points.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WSBounds
    {
        List<System.Drawing.Point> _bounds;

        public WSBounds()
        {
            _bounds = new List<System.Drawing.Point>();
        }

        public WSBounds(List<System.Drawing.Point> bounds)
        {
            _bounds = new List<System.Drawing.Point>(bounds.Select(point => new System.Drawing.Point(point.X, point.Y)));
        }

        public WSBounds(WSBounds WSBounds)
        {
            _bounds = new List<System.Drawing.Point>(WSBounds.Points.Select(point => new System.Drawing.Point(point.X, point.Y)));
        }

        public List<System.Drawing.Point> Points
        {
            get { return _bounds; }
        }

        /// <summary>
        /// Built from the extreme X and Y values, so points (1,2), (4,7) and (3,0) give origin
        /// (1,0), width 3 and height 7. An empty list makes Max throw InvalidOperationException.
        /// </summary>
        public System.Drawing.Rectangle BoundingBox
        {
            get
            {
                int xmax = _bounds.Max(point => point.X);
                int ymax = _bounds.Max(point => point.Y);
                int xmin = _bounds.Min(point => point.X);
                int ymin = _bounds.Min(point => point.Y);
                return new System.Drawing.Rectangle(xmin, ymin, xmax - xmin, ymax - ymin);
            }
        }
    }
}
