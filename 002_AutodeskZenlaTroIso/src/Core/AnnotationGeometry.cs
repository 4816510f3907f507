/*
 * Holds the outline of an annotation in world units, along with curves and their point lists, and
 * derives scaled copies of them for collision checks during placement. A caller builds it with a
 * corner polygon, then calls ScalePt3dColl and ScaleCurvePoints to fill the scaled collections.
 * Sizes are read through GetWidth, GetHeight and GetDiagonal. The instance owns every collection
 * and curve it holds: Dispose releases them all, and the two scaled-collection setters release the
 * collection they replace.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    // convenience class for working with collision boundaries in annotation placement.
    public class AnnotationGeometry : IDisposable
    {
        /// <summary>
        /// Offset passed to the first constructor and exposed read-only through Displacement; the
        /// second constructor leaves it at the zero vector.
        /// </summary>
        Vector3d m_disp;
        public Point3dCollection Pt3dColl;
        /// <summary>
        /// The collection WSRep.ExtrudeConvexPolygon returns for the scaled outline, while
        /// m_Pt3dCollScaledOriginal keeps the scaled points as they were before that call.
        /// </summary>
        Point3dCollection m_Pt3dCollScaled;
        Point3dCollection m_Pt3dCollScaledOriginal;
        public List<Curve> Curves;
        public List<Point3dCollection> CurvePoints;
        public List<Point3dCollection> ScaledCurvePoints;
        public List<Pair<double>> Extents;
        public bool IsText;
        public bool UseCurvesForLocationCheck;
        public double lastLineTextWidth;

        /// <summary>
        /// The first extent is the given width and height. A last-line width of zero falls back to
        /// w, so lastLineTextWidth is zero only when w is.
        /// </summary>
        public AnnotationGeometry(Point3dCollection pt3dcoll, List<Curve> curves, List<Point3dCollection> curvePoints, bool isText, bool bUseCurves, double w, double h, Vector3d disp, double lastLineWidth = 0)
        {
            Pt3dColl = pt3dcoll;
            Curves = curves;
            CurvePoints = curvePoints;
            IsText = isText;
            UseCurvesForLocationCheck = bUseCurves;
            Extents = new List<Pair<double>>();
            Extents.Add(new Pair<double>(w, h));
            lastLineTextWidth = lastLineWidth;
            if (lastLineTextWidth == 0)
                lastLineTextWidth = w;
            m_disp = disp;
        }

        public AnnotationGeometry(Point3dCollection pt3dcoll, Curve curve, bool isText, bool bUseCurves, List<Pair<double>> extents)
        {
            Pt3dColl = pt3dcoll;
            Curves = new List<Curve>();
            Curves.Add(curve);
            CurvePoints = null;
            IsText = isText;
            UseCurvesForLocationCheck = bUseCurves;
            Extents = extents;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases only when disposing is true. Afterwards every owned reference is null, so a
        /// second call finds nothing to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Pt3dColl != null)
                    Pt3dColl.Dispose();
                if (Curves != null)
                    foreach (Curve cv in Curves)
                        cv.Dispose();

                if (m_Pt3dCollScaled != null)
                    m_Pt3dCollScaled.Dispose();
                if (m_Pt3dCollScaledOriginal != null)
                    m_Pt3dCollScaledOriginal.Dispose();
                if (CurvePoints != null)
                {
                    foreach (Point3dCollection p in CurvePoints)
                        p.Dispose();
                }
                if (ScaledCurvePoints != null)
                {
                    foreach (Point3dCollection p in ScaledCurvePoints)
                        p.Dispose();
                }
                Pt3dColl = null;
                Curves = null;
                m_Pt3dCollScaled = null;
                m_Pt3dCollScaledOriginal = null;
                CurvePoints = null;
                ScaledCurvePoints = null;
            }
        }

        public Point3dCollection Pt3dCollScaled
        {
            get
            {
                return m_Pt3dCollScaled;
            }
            set
            {
                // Assigning transfers ownership: the collection being replaced is disposed first,
                // so it must not still be used elsewhere.
                if (m_Pt3dCollScaled != null)
                    m_Pt3dCollScaled.Dispose();

                m_Pt3dCollScaled = value;
            }
        }

        public Point3dCollection Pt3dCollScaledOriginal
        {
            get
            {
                return m_Pt3dCollScaledOriginal;
            }
            set
            {
                if (m_Pt3dCollScaledOriginal != null)
                    m_Pt3dCollScaledOriginal.Dispose();

                m_Pt3dCollScaledOriginal = value;
            }
        }

        /// <summary>
        /// Treats points 0, 1 and 2 as consecutive corners of a rectangle. Edge 0-1 and edge 1-2
        /// are the legs, and Pythagoras combines them. For a 3 by 4 outline and scaleFactor 2, the
        /// legs are 6 and 8 and the result is 10. A null collection or fewer than four points
        /// yields 0.
        /// </summary>
        public double GetDiagonal(double scaleFactor)
        {
            if (Pt3dColl == null || Pt3dColl.Count < 4)
                return 0.0;

            double d1 = (Pt3dColl[0] * scaleFactor).DistanceTo((Pt3dColl[1] * scaleFactor));
            double d2 = (Pt3dColl[1] * scaleFactor).DistanceTo((Pt3dColl[2] * scaleFactor));
            double d3 = Math.Sqrt((Math.Pow(d1, 2) + Math.Pow(d2, 2)));
            return d3;
        }
        /// <summary>
        /// Height is the edge from point 1 to point 2, and GetWidth uses the edge from point 0 to
        /// point 1, both after scaling about the origin.
        /// </summary>
        public double GetHeight(double scaleFactor)
        {
            if (Pt3dColl == null || Pt3dColl.Count < 4)
                return 0.0;

            return (Pt3dColl[1] * scaleFactor).DistanceTo((Pt3dColl[2] * scaleFactor));
        }
        public double GetWidth(double scaleFactor)
        {
            if (Pt3dColl == null || Pt3dColl.Count < 4)
                return 0.0;

            return (Pt3dColl[0] * scaleFactor).DistanceTo((Pt3dColl[1] * scaleFactor));
        }

        public Vector3d Displacement
        {
            get{
                return m_disp;
            }
        }

        /// <summary>
        /// Each point is multiplied by scale about the origin and the copy is kept.
        /// WSRep.ExtrudeConvexPolygon is then called on those points with half of dist, and its
        /// result goes through the Pt3dCollScaled setter.
        /// </summary>
        public void ScalePt3dColl(double scale, double dist)
        {
            m_Pt3dCollScaledOriginal = new Point3dCollection();
            foreach (Point3d point in Pt3dColl)
            {
                Point3d scaledPoint = point * scale;
                m_Pt3dCollScaledOriginal.Add(scaledPoint);
            }

            Pt3dCollScaled = WSRep.ExtrudeConvexPolygon(m_Pt3dCollScaledOriginal, (dist/2));
        }

        /// <summary>
        /// Leaves ScaledCurvePoints untouched when there are no curve points. Each point is
        /// flattened to Z = 0 before scaling, so (2, 3, 5) at scale 2 becomes (4, 6, 0).
        /// </summary>
        public void ScaleCurvePoints(double scale)
        {
            if (CurvePoints == null)
                return;

            ScaledCurvePoints = new List<Point3dCollection>();
            foreach (Point3dCollection collOfPoints in CurvePoints)
            {
                Point3dCollection points = new Point3dCollection();
                foreach (Point3d p in collOfPoints)
                {
                    Point3d p3 = new Point3d(p.X, p.Y, 0);
                    points.Add(p3 * scale);
                }
                ScaledCurvePoints.Add(points);
            }
        }
    }
}
