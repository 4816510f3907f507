/*
 * Measures annotations so they can be placed. Each annotation is turned into drawing entities by
 * the 3D factory. The first entity is appended to model space and reopened in a transaction to
 * read its size. The results are packed into an AnnotationGeometry holding a boundary rectangle,
 * outline curves and sizes. EvaluateAnnotation handles one annotation and also collects exploded
 * block curves with their sampled points, while EvaluateAnnotations stacks several annotations
 * vertically with GroupLinesSpacing scaled by each annotation's Scale. SetPositions takes
 * width/height pairs like the ones EvaluateAnnotations records and assigns positions to the group
 * from the bottom up.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ZenlaTro.Iso.Properties;
using Autodesk.ZenlaTro.Iso.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Core.Service;

namespace Autodesk.ZenlaTro.Iso.Core
{
    ///<Summary>
    ///This class organizes drawing entities with respect to their annotations and vice versa.
    ///</Summary>
    public partial class WhiteSpaceManager : ControlledService
    {
        /// <summary>
        /// Calculates geometric information for all annotations if grouping multiple annotations for placement.
        /// </summary>
        protected AnnotationGeometry EvaluateAnnotations(IEnumerable<Annotation> annotations, Point3d point)
        {
            Point3dCollection boundaries = null;
            Curve curve = null;
            double maxX = 0.0;
            double maxY = 0.0;
            int count = annotations.Count();
            // final stays identity until the first annotation sets it from its transform with the
            // scale removed. Every later annotation is mapped by that same matrix, so the whole
            // group is measured in one frame.
            Matrix3d final = Matrix3d.Identity;
            Matrix3d translate = Matrix3d.Identity;

            // translate moves the outline curve from the origin to point. It is applied only to
            // the curve and never to the boundaries.
            Vector3d distanceToOrigin = point.GetAsVector();
            if (!(distanceToOrigin.IsZeroLength()))
            {
                translate = Matrix3d.Displacement(distanceToOrigin);
            }

            // One pair is recorded per annotation in input order, so indexes stay aligned with the
            // annotations even when an annotation yields no entity.
            var widthsHeights = new List<Pair<double>>();
            var curves = new List<Curve>();
            for (int c = 0; c < count; c++)
            {
                var annot = annotations.ElementAt(c);
                var drawingEntities = _factory3d.AsEntities(annot);
                if ((drawingEntities == null) ||
                    (drawingEntities.Count() == 0))
                {
                    // An annotation without entities gets a zero pair and adds nothing to maxX or
                    // maxY, not even GroupLinesSpacing.
                    widthsHeights.Add(Pair.Create<double>(0, 0));
                    continue;
                }

                var drawingEnt = drawingEntities.FirstOrDefault();
                if (drawingEnt == null)
                {
                    widthsHeights.Add(Pair.Create<double>(0, 0));
                    continue;
                }

                // Only the first entity is measured; the others are disposed because they are
                // never added to the database.
                foreach (var d in drawingEntities.Skip(1))
                {
                    d.Entity.Dispose();
                }

                var ent = drawingEnt.Entity;
                if (c == 0)
                {
                    final = annot.Transform;
                    var scaleOrigin = annot.Transform.CoordinateSystem3d.Origin;
                    var scaleMat = Matrix3d.Scaling(annot.Scale, scaleOrigin);
                    var scaleInv = scaleMat.Inverse();

                    // Because final is Transform × scaling⁻¹, the matrix applied below, final⁻¹,
                    // is scaling × Transform⁻¹: it undoes Transform and then applies the Scale
                    // scaling about the transform's origin.
                    final = final.PostMultiplyBy(scaleInv); //must remove the scale transform before placing
                }
                ent.TransformBy(final.Inverse());

                // After appending, only the ObjectId is kept, so ApplyEntitySettings works on the
                // stored entity through drawingEnt.
                var id = Util.AppendToModelSpace(ent, _db);
                drawingEnt.ObjectId = id;
                ent = null;
                _factory3d.ApplyEntitySettings(annot, new DrawingEntity[] { drawingEnt });
                double width = 0.0;
                double height = 0.0;

                // The entity is reopened by id in a new transaction so its size is read after the
                // settings were applied.
                using (var trans = _db.TransactionManager.StartTransaction())
                {
                    ent = trans.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (ent is MText)
                    {
                        var mtext = ent as MText;
                        width = mtext.Width;
                        // The width is the larger of the set width and ActualWidth, and
                        // ActualWidth is used when no width is set. For example, Width 0 with
                        // ActualWidth 12.5 gives 12.5, and Width 20 with ActualWidth 12.5 gives
                        // 20.
                        width = (width <= 0.0) || (width < mtext.ActualWidth)
                            ? mtext.ActualWidth
                            : width;
                        height = mtext.ActualHeight;
                    }
                    else if (ent is BlockReference)
                    {
                        // Block size is the X and Y span of its extents; Z is ignored.
                        var extents = ent.GeometricExtents;
                        width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                        height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                        // Only a lone block reference is exploded for outline curves. GetCurves
                        // keeps the curves and disposes every other object.
                        if (count == 1)
                        {
                            var coll = new DBObjectCollection();
                            ent.Explode(coll);
                            GetCurves(coll, curves);
                        }
                    }
                    else
                    {
                        // Any entity other than MText or BlockReference ends the whole evaluation
                        // with ArgumentException, and nothing here catches it.
                        throw new ArgumentException();
                    }
                }

                widthsHeights.Add(Pair.Create<double>(width, height));

                // Spacing is added between annotations but not after the last one. For example,
                // heights 2 and 3 with spacing 0.5 and scale 1 give maxY = 2 + 0.5 + 3 = 5.5.
                if (c != (count - 1))
                {
                    maxY += height + (GroupLinesSpacing * annot.Scale);
                }
                else
                {
                    maxY += height;
                }

                if (maxX < width)
                {
                    maxX = width;
                }
            }
            
            // The rectangle lies in the group frame with one corner at the origin, listed from
            // (0,0) to (0,maxY).
            boundaries = new Point3dCollection();
            boundaries.Add(new Point3d(0, 0, 0));
            boundaries.Add(new Point3d(maxX, 0, 0));
            boundaries.Add(new Point3d(maxX, maxY, 0));
            boundaries.Add(new Point3d(0, maxY, 0));
            
            // A single exploded curve becomes the outline, shifted by (maxX/2, maxY/2). Otherwise
            // a closed 3D polyline along the rectangle is used.
            if (curves.Count == 1)
            {
                var centerize = Matrix3d.Displacement(
                    new Vector3d(maxX * 0.5, maxY * 0.5, 0));

                curve = curves.ElementAt(0);
                curve.TransformBy(centerize);
            }
            else
            {
                curve = new Polyline3d(Poly3dType.SimplePoly, boundaries, true);
            }

            // The curve goes through final and then translate, while the boundaries below go
            // through final and then ViewTransform, so the two results end up in different frames.
            curve.TransformBy(final);
            curve.TransformBy(translate);

            //transform the boundaries using the same matrix
            for (int b = 0; b < boundaries.Count; b++)
            {
                var p = boundaries[b];
                p = p.TransformBy(final);
                p = p.TransformBy(Model.ViewTransform);
                boundaries[b] = p;
            }

            return new AnnotationGeometry(
                boundaries,
                curve,
                false,
                false,
                widthsHeights);
        }

        /// <summary>
        /// Calculates geometric information for an annotation.
        /// </summary>
        protected AnnotationGeometry EvaluateAnnotation(Annotation annot, Point3d point)
        {
            // All outputs are created before the try block. If a step throws, the catch only logs,
            // and the caller still gets an AnnotationGeometry with whatever was filled in. Null is
            // returned only when the factory yields no entity.
            var boundaries = new Point3dCollection();
            var curves = new List<Curve>();
            var center = new Vector3d(0, 0, 0);
            double maxX = 0.0;
            double maxY = 0.0;
            double actualWidth = 0.0;

            var drawingEntities = _factory3d.AsEntities(annot);
            if ((drawingEntities == null) ||
                (drawingEntities.Count() == 0))
            {
                return null;
            }

            var drawingEnt = drawingEntities.FirstOrDefault();
            if (drawingEnt == null)
            {
                return null;
            }

            // Only the first entity is used; the rest are disposed without being added to the
            // database.
            foreach (var d in drawingEntities.Skip(1))
            {
                d.Entity.Dispose();
            }

            var ent = drawingEnt.Entity;
            bool isTextStyle = false;
            List<Point3dCollection> curvePoints = null;
            try
            {
                var annotationPosition = (Point3d)annot.Position;
                // A direction that is not perpendicular to the normal within the platform
                // tolerance is replaced before Transform is read.
                if (!(annot.DirectionVector.IsPerpendicularTo(
                    annot.NormalVector, Controller.PlatformTolerance)))
                {
                    //SERP - 169 831772 Orientation of text should be perpendicular to the pipe,
                    //otherwise text might not show up in the top view.
                    annot.DirectionVector = Util.GetPerpendicularVector(
                        annot.NormalVector, annot.DirectionVector);
                }

                var textTransform = annot.Transform;

                //Block annotations must be placed at the origin because their geometric
                //extents should not be changed.
                var br = ent as BlockReference;
                if (null != br)
                {
                    br.BlockTransform = Matrix3d.Identity;
                }
                else
                {
                    // Text is brought back to its local frame by the inverse transform, while
                    // blocks only have their own transform reset.
                    ent.TransformBy(textTransform.Inverse());
                }
                var translate = Matrix3d.Identity;
                // translate moves from the annotation's position to point. For example, position
                // (10,5,0) and point (12,5,0) give a displacement of (2,0,0).
                var distToOrigin = point - annotationPosition;
                if (!(distToOrigin.IsZeroLength()))
                {
                    translate = Matrix3d.Displacement(distToOrigin);
                }

                //now displace the annotation at the origin to the original position
                var displace = Matrix3d.Identity;
                // displace is the inverse of a move from the origin to the position, that is, a
                // shift by minus the position. It makes boundaries relative to the annotation's
                // position.
                distToOrigin = annotationPosition.GetAsVector();
                if (!(distToOrigin.IsZeroLength()))
                {
                    displace = Matrix3d.Displacement(distToOrigin);
                    displace = displace.Inverse();
                }

                //commit (add) the annotation to the database before doing any modifications
                var id = Util.AppendToModelSpace(ent, _db);
                drawingEnt.ObjectId = id;
                ent = null;
                _factory3d.ApplyEntitySettings(annot, new DrawingEntity[] { drawingEnt });
                using (var trans = _db.TransactionManager.StartTransaction())
                {
                    ent = trans.GetObject(id, OpenMode.ForWrite) as Entity;
                    var mtext = ent as MText;
                    var text = ent as BlockReference;
                    if (mtext != null)
                    {
                        maxX = mtext.Width;
                        actualWidth = mtext.ActualWidth;
                        maxX = (maxX <= 0.0) || (maxX < actualWidth)
                            ? actualWidth
                            : maxX;
                        maxY = mtext.ActualHeight;
                        isTextStyle = true;
                    }
                    else if (text != null)
                    {
                        // extentCenter is the XY midpoint of the extents, and center is the offset
                        // from it to the block position. For example, extents (0,0)-(4,2) with
                        // position (0,0,0) give center (-2,-1,0).
                        var extents = ent.GeometricExtents;
                        maxX = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                        maxY = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                        var extentCenter = new Point3d(
                            (extents.MaxPoint.X + extents.MinPoint.X) / 2,
                            (extents.MaxPoint.Y + extents.MinPoint.Y) / 2,
                            0);
                        var textPosition = text.Position; //without rotations
                        center = textPosition - extentCenter;
                        // The block is mapped by Transform and then translate, so it is exploded
                        // at the placement point.
                        ent.TransformBy(textTransform); //intentionally before translation
                        ent.TransformBy(translate);

                        curvePoints = new List<Point3dCollection>();

                        // undoTransform equals ViewTransform × displace × translate⁻¹. Points
                        // sampled at the placement point are first moved back by translate, then
                        // made position-relative, then taken into the view frame.
                        var undoTransform = translate.Inverse();
                        undoTransform = undoTransform.PreMultiplyBy(displace);

                        undoTransform = undoTransform.PreMultiplyBy(Model.ViewTransform);

                        var coll = new DBObjectCollection();
                        ent.Explode(coll);
                        AddCurves(coll, curvePoints, curves, undoTransform);
                    }
                    else
                    {
                        throw new ArgumentException();
                    }

                    //create the boundaries from maxX and maxY
                    boundaries.Add(new Point3d(0, 0, 0));
                    boundaries.Add(new Point3d(maxX, 0, 0));
                    boundaries.Add(new Point3d(maxX, maxY, 0));
                    boundaries.Add(new Point3d(0, maxY, 0));

                    // When no curves were collected, which is always the case for MText, the
                    // outline is the closed local rectangle taken through Transform and translate.
                    if (curves.Count <= 0)
                    {
                        var poly = new Polyline3d(Poly3dType.SimplePoly, boundaries, true);
                        poly.TransformBy(textTransform);
                        poly.TransformBy(translate);

                        curves.Add(poly);
                    }

                    //transform the boundaries using the same matrix
                    for (int b = 0; b < boundaries.Count; b++)
                    {
                        var p = boundaries[b];
                        p = p.TransformBy(textTransform);
                        p = p.TransformBy(displace);
                        p = p.TransformBy(Model.ViewTransform);
                        boundaries[b] = p;
                    }

                    // The block's center offset goes through the same chain of transforms as the
                    // boundaries.
                    if (!center.IsZeroLength())
                    {
                        center = center.TransformBy(textTransform);
                        center = center.TransformBy(displace);
                        center = center.TransformBy(Model.ViewTransform);
                    }

                    // Block boundaries are recentered on the average of their corners, which is
                    // the rectangle's center. For example, corners (2,2),(6,2),(6,4),(2,4) average
                    // to (4,3) and become (-2,-1),(2,-1),(2,1),(-2,1). Text boundaries keep their
                    // corner at the position.
                    if (!isTextStyle)
                    {
                        var displac = Matrix3d.Identity;
                        var origin = Point3d.Origin;
                        for (int d = 0; d < boundaries.Count; d++)
                        {
                            origin = origin + boundaries[d].GetAsVector();
                        }
                        origin = (1.0 / boundaries.Count) * origin;

                        displac = Matrix3d.Displacement(-origin.GetAsVector());
                        for (int d = 0; d < boundaries.Count; d++)
                        {
                            Point3d p1 = boundaries[d];
                            p1 = p1.TransformBy(displac);
                            boundaries[d] = p1;
                        }
                    }

                    // maxX and maxY are replaced by the XY extents of the transformed rectangle,
                    // that is, its footprint in the view frame rather than its local size.
                    if (null != boundaries &&
                        0 != boundaries.Count)
                    {
                        var newPoly = new Polyline3d(Poly3dType.SimplePoly, boundaries, true);
                        if (true == newPoly.Closed)
                        {
                            var extent = newPoly.GeometricExtents;
                            maxX = Math.Abs(extent.MaxPoint.X - extent.MinPoint.X);
                            maxY = Math.Abs(extent.MaxPoint.Y - extent.MinPoint.Y);
                        }
                        newPoly.Dispose();
                    }

                    // For text, actualWidth becomes the view-frame length of the last exploded
                    // text line. That width is measured on a new MText holding only that line's
                    // string, by mapping the segment from (0,0) to (width,0). For blocks it stays
                    // equal to maxX.
                    actualWidth = maxX;
                    if (isTextStyle)
                    {
                        var coll = new DBObjectCollection();
                        mtext.Explode(coll);
                        int entCount = coll.Count;
                        if (entCount > 0)
                        {
                            var dbText = coll[entCount - 1] as DBText;
                            var dbMText = new MText();
                            dbMText.Contents = dbText.TextString;
                            actualWidth = dbMText.ActualWidth;
                            var startPoint = new Point3d(0, 0, 0);
                            startPoint = startPoint.TransformBy(textTransform);
                            startPoint = startPoint.TransformBy(displace);
                            startPoint = startPoint.TransformBy(Model.ViewTransform);
                            var endPoint = new Point3d(actualWidth, 0, 0);
                            endPoint = endPoint.TransformBy(textTransform);
                            endPoint = endPoint.TransformBy(displace);
                            endPoint = endPoint.TransformBy(Model.ViewTransform);
                            actualWidth = startPoint.DistanceTo(endPoint);
                            dbMText.Dispose();
                            dbText.Dispose();
                        }
                        coll.Dispose();
                    }
                }
            }
            catch
            {
                // Any failure inside the try block is logged as a warning with the annotation's
                // text and then swallowed.
                _log.MessageFormat(LogLevel.Warn,
                    Resources.LogAnnoPlacementFailed, annot.ToString());
            }

            return new AnnotationGeometry(
                boundaries, curves,
                curvePoints,
                isTextStyle,
                false,
                maxX, maxY,
                center,
                actualWidth);
        }

        /// <summary>
        /// Curves from an exploded collection are handed to the caller in curves, and every other
        /// object is disposed.
        /// </summary>
        private static void GetCurves(DBObjectCollection coll, List<Curve> curves)
        {
            foreach (DBObject obj in coll)
            {
                var curve = obj as Curve;
                if (curve != null)
                {
                    curves.Add(curve);
                }
                else
                {
                    obj.Dispose();
                }
            }
        }

        /// <summary>
        /// Each curve appended here is paired with one point list appended at the same moment, so
        /// curves and curvePoints grow in step. The points are sampled from the curve and mapped by
        /// mat.
        /// </summary>
        private void AddCurves(DBObjectCollection coll, List<Point3dCollection> curvePoints, List<Curve> curves, Matrix3d mat)
        {
            foreach (DBObject obj in coll)
            {
                var curve = obj as Curve;
                var wipeOut = obj as Wipeout;
                if (curve != null)
                {
                    curves.Add(curve);

                    var pointsColl = new Point3dCollection();
                    var boundaries = new Point3dCollection();
                    // The sampled points are mapped one by one into a fresh collection, so the
                    // curve itself is left untransformed.
                    GetCurvePoints(curve, pointsColl, 1.0);
                    for (int count = pointsColl.Count, anno = 0; anno < count; anno++)
                    {
                        Point3d p = pointsColl[anno];
                        p = p.TransformBy(mat);
                        boundaries.Add(p);
                    }
                    curvePoints.Add(boundaries);
                }
                else if (wipeOut != null)
                {
                    var childColl = new DBObjectCollection();
                    wipeOut.Explode(childColl);
                    // Wipeouts are exploded and handled recursively with 0.95 scaling about the
                    // origin applied after mat. Their outline points therefore end up 5% closer to
                    // the origin of mat's result frame.
                    var wipeMatX = Matrix3d.Scaling(0.95, Point3d.Origin);
                    AddCurves(childColl, curvePoints, curves, mat.PreMultiplyBy(wipeMatX));
                    wipeOut.Dispose();
                    childColl.Dispose();
                }
                else
                {
                    // Objects that are neither curves nor wipeouts are disposed.
                    obj.Dispose();
                }
            }
        }

        public void SetPositions(IEnumerable<Annotation> annotations,
            IEnumerable<Pair<double>> pairs, Point3d point, GroupAlignment align)
        {
            //traverse the annotations in reverse order and place the annotations
            var annots = annotations.Reverse();
            var pairs2 = pairs.Reverse();
            // Max throws on an empty sequence, so at least one pair is required.
            double maxWidth = pairs.Max(w => w.First);
            var position = point;

            //these transformations help us evaulate the vertical and horizontal
            //directions for annotation placement on the model using common functions
            //for both top and isometric contexts
            var scaleMat = Matrix3d.Scaling(
                annots.ElementAt(0).Scale,
                annots.ElementAt(0).Transform.CoordinateSystem3d.Origin);
            var scaleInv = scaleMat.Inverse();

            var final = annots.ElementAt(0).Transform;
            final = final.PostMultiplyBy(scaleInv); //must remove the scale transform before placing

            var coordAxis = final.CoordinateSystem3d;

            var xDir = coordAxis.Xaxis;
            var yDir = coordAxis.Yaxis;

            if (align == GroupAlignment.Right)
            {
                // For right alignment the start moves to the right edge of the widest entry, and
                // text is anchored BottomRight so right edges line up there.
                position += maxWidth * xDir;
            }

            for (int a = 0; a < pairs2.Count(); a++)
            {
                var annot = annots.ElementAt(a);
                var textWidHt = pairs2.ElementAt(a);

                var textAnnot = annot as AnnotationText;
                //SERP - 169 574156 A block reference (bookmark) requires a slightly different
                //treatment because it would be geometrically centered on the given point, which
                //will render it vertically and horizontally alignment unreliable - AlignText and
                //GroupAlignment.
                //To fix this, the text is aligned with respect to the given point, then the bookmark
                //is aligned with respect to the text.
                if (null != textAnnot)
                {
                    // Text is anchored directly at the running position. Left alignment leaves its
                    // Align unchanged.
                    annot.Position.Point = position;
                    if (align == GroupAlignment.Right)
                    {
                        textAnnot.Align = AttachmentPoint.BottomRight;
                    }
                }
                else
                {
                    // Blocks are centered on their position, so they are shifted half their width
                    // inward and half their height up. For example, width 4 and height 2 give
                    // +2·xDir +1·yDir for left alignment and −2·xDir +1·yDir for right alignment.
                    var leftOrRight = (align == GroupAlignment.Left)
                        ? (textWidHt.First / 2.0)
                        : (-textWidHt.First / 2.0);

                    var displacementVec = ((textWidHt.Second / 2.0) * yDir) +
                        (leftOrRight * xDir);
                    annot.Position.Point = position.Add(displacementVec);
                }

                // The next line starts one height plus scaled spacing higher. For example, height
                // 2, spacing 0.5 and scale 2 move 3 units along yDir.
                var upDirection = (textWidHt.Second + (GroupLinesSpacing * annot.Scale)) * yDir;
                position = position.Add(upDirection);
            }
        }
    }
}
