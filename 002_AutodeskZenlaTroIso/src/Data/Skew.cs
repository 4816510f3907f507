/*
 * A component described by a vertex list whose layout depends on Is2d, Fall and the chosen Skew2d,
 * Skew3d or Slope style, plus serialized settings for hatching, angular dimensions and right-angle
 * marks. Segments and HatchSegments read fixed vertex positions for the active style and turn them
 * into line segments. For a 3D box, vertices 0 to 7 are the corners and vertices from 8 onward
 * hold the triangle points, so the list must already hold as many points as the style reads.
 * TransformBy moves the base points, vertices and ribbon planes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [System.Serializable]
    public class Skew : Component
    {
        /// <summary>
        /// Not written to XML, so it survives copying but not a save-and-load round trip.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Double EccHeight;

        [System.Xml.Serialization.XmlArrayItem("Vertex")]
        public System.Collections.ObjectModel.Collection<IsoPoint3d> Vertices { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public Double XLength;

        [System.Xml.Serialization.XmlAttribute]
        public Double YLength;

        [System.Xml.Serialization.XmlAttribute]
        public Double ZLength;

        [System.Xml.Serialization.XmlAttribute]
        public Boolean Is2d;

        /// <summary>
        /// These initializers are defaults for new instances only; the copy constructor overwrites
        /// them with the source's values.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public Skew2D Skew2d = Skew2D.TrianglePlusNormalDimensioning;

        [System.Xml.Serialization.XmlAttribute]
        public Skew3D Skew3d = Skew3D.DoubleTriangles;

        [System.Xml.Serialization.XmlAttribute]
        public Boolean Fall;

        [System.Xml.Serialization.XmlAttribute]
        public Double MaxSlopeAngle = 5;

        [System.Xml.Serialization.XmlAttribute]
        public Slope Slope;

        [System.Xml.Serialization.XmlAttribute]
        public Double NonSkewAngleTolerance { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public Double HatchPatternScale = .5;
        [System.Xml.Serialization.XmlAttribute]
        public Int32 HatchColorIndex = 1;
        [System.Xml.Serialization.XmlAttribute]
        public Double HatchBoundaryFillAmount = 0.25;
        [System.Xml.Serialization.XmlAttribute]
        public String HatchPatternName = "LINE";

        [System.Xml.Serialization.XmlAttribute]
        public SkewDimAngularStyle SkewDimAngularStyle = SkewDimAngularStyle.DimAngularWithSuffixAndArc;

        [System.Xml.Serialization.XmlAttribute]
        public Double DimAngularTextOffset = 20D;
        [System.Xml.Serialization.XmlAttribute]
        public Double StackingRatio { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public String HAngleSuffix { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public String VAngleSuffix { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public Double RightAngleSize { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public Int16 RightAngleColorIndex { get; set; }

        /// <summary>
        /// Excluded from XML like EccHeight, so only the copy constructor carries it over.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Vector3d GeoDirection { get; set; }

        public List<RibbonPlane> RibbonPlanes { get; set; }

        public Skew()
        {
            this.Vertices = new System.Collections.ObjectModel.Collection<IsoPoint3d>();
            this.RibbonPlanes = new List<RibbonPlane>();
        }

        /// <summary>
        /// Chains to the base copy constructor rather than to Skew(), so it must create its own
        /// Vertices collection. The new collection holds the source's vertex items, while each
        /// ribbon plane is cloned.
        /// </summary>
        public Skew(Skew obj)
            : base(obj)
        {
            this.Vertices = new System.Collections.ObjectModel.Collection<IsoPoint3d>();
            foreach (IsoPoint3d vertex in obj.Vertices)
            {
                this.Vertices.Add(vertex);
            }

            this.RibbonPlanes = new List<RibbonPlane>(from r in obj.RibbonPlanes
                                                      select r.Clone());

            this.EccHeight = obj.EccHeight;
            this.Is2d = obj.Is2d;
            this.XLength = obj.XLength;
            this.YLength = obj.YLength;
            this.ZLength = obj.ZLength;
            this.Skew2d = obj.Skew2d;
            this.Skew3d = obj.Skew3d;
            this.Fall = obj.Fall;
            this.Slope = obj.Slope;

            this.MaxSlopeAngle = obj.MaxSlopeAngle;
            this.NonSkewAngleTolerance = obj.NonSkewAngleTolerance;
            this.HatchColorIndex = obj.HatchColorIndex;
            this.HatchBoundaryFillAmount = obj.HatchBoundaryFillAmount;
            this.HatchPatternName = obj.HatchPatternName;
            this.HatchPatternScale = obj.HatchPatternScale;

            this.SkewDimAngularStyle = obj.SkewDimAngularStyle;
            this.DimAngularTextOffset = obj.DimAngularTextOffset;
            this.StackingRatio = obj.StackingRatio;
            this.HAngleSuffix = obj.HAngleSuffix;
            this.VAngleSuffix = obj.VAngleSuffix;
            this.GeoDirection = obj.GeoDirection;

            this.RightAngleSize = obj.RightAngleSize;
            this.RightAngleColorIndex = obj.RightAngleColorIndex;
        }

        [System.Xml.Serialization.XmlIgnore]
        public List<LinearEntity3d> HatchSegments
        {
            get
            {
                List<LinearEntity3d> segments = new List<LinearEntity3d>();
                // With no vertices this returns an empty list, whereas Segments returns null.
                if (this.Vertices.Count > 0)
                {
                    // 2D hatching, used for a fall or for any style other than
                    // TrianglePlusNormalDimensioning, runs along vertices 0-1-2 and needs at least
                    // three vertices.
                    if (this.Is2d && (this.Fall || Skew2D.TrianglePlusNormalDimensioning != this.Skew2d))
                    {
                        segments.Add(new LineSegment3d(this.Vertices[0].Point, this.Vertices[1].Point));
                        segments.Add(new LineSegment3d(this.Vertices[1].Point, this.Vertices[2].Point));
                    }
                    else if (!this.Is2d && ((!this.Fall && (Skew3D.BoxWithTriangles == this.Skew3d || Skew3D.DoubleTriangles == this.Skew3d)) ||
                                           (this.Fall && this.Slope == Slope.DoubleTriangles)))
                    {
                        int index = 0;
                        // The box takes vertices 0 to 7, so for BoxWithTriangles the triangles
                        // start at vertex 8 and the list needs 14 vertices. DoubleTriangles starts
                        // at 0 and needs 6.
                        if (!this.Fall && Skew3D.BoxWithTriangles == this.Skew3d)
                        {
                            index = 8;
                        }

                        // Each triangle contributes two legs, 0-1-2 and 3-4-5 counted from index;
                        // the closing edges are not hatched.
                        segments.Add(new LineSegment3d(this.Vertices[index + 0].Point, this.Vertices[index + 1].Point));
                        segments.Add(new LineSegment3d(this.Vertices[index + 1].Point, this.Vertices[index + 2].Point));

                        segments.Add(new LineSegment3d(this.Vertices[index + 3].Point, this.Vertices[index + 4].Point));
                        segments.Add(new LineSegment3d(this.Vertices[index + 4].Point, this.Vertices[index + 5].Point));
                    }
                }

                return segments;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public List<LinearEntity3d> Segments
        {
            get
            {
                // Returns null rather than an empty list, both when there are no vertices and when
                // the style matches no branch.
                if (this.Vertices.Count == 0)
                {
                    return null;
                }

                List<LinearEntity3d> segments = new List<LinearEntity3d>();
                if (Is2d)
                {
                    int index = 0;
                    // Draws four edges. The fourth edge closes to vertex 0 only when there are
                    // exactly four vertices; otherwise it runs from vertex 3 to vertex 4.
                    // BoxWithTriangle then adds a line from vertex 4 to vertex 6, since index is 4
                    // after the loop.
                    if (!Fall && (Skew2D.TrianglePlusNormalDimensioning == Skew2d || Skew2D.BoxWithTriangle == Skew2d))
                    {
                        for (index = 0; index < 4; index++)
                        {
                            segments.Add(new LineSegment3d(this.Vertices[index].Point, index == this.Vertices.Count - 1 ? this.Vertices[0].Point : this.Vertices[index + 1].Point));
                        }
                        if (Skew2D.BoxWithTriangle == Skew2d)
                        {
                            segments.Add(new LineSegment3d(this.Vertices[index].Point, this.Vertices[index + 2].Point));
                        }
                    }
                    else
                    {
                        index = 0;
                        // Any other 2D case draws a closed polygon through every vertex, so n
                        // vertices give n segments.
                        for (; index < this.Vertices.Count; index++)
                        {
                            segments.Add(new LineSegment3d(this.Vertices[index].Point, index == this.Vertices.Count - 1 ? this.Vertices[0].Point : this.Vertices[index + 1].Point));
                        }
                    }
                }
                else if (!Fall && (Skew3D.Box == Skew3d || Skew3D.BoxWithTriangles == Skew3d) || (Fall && Slope.Box3d == Slope))
                {
                    // Builds the two faces of the box from vertices 0-3 and 4-7; each face closes
                    // back to its own first vertex, 0 or 4.
                    for (int idx = 0; idx < 8; idx += 4)
                    {
                        for (int i = idx; i < idx + 4; i++)
                        {
                            segments.Add(new LineSegment3d(this.Vertices[i].Point, i == idx + 3 ? this.Vertices[idx].Point : this.Vertices[i + 1].Point));
                        }
                    }
                    // Joins each corner of the first face to the matching corner of the second,
                    // for 12 box edges in all.
                    for (int s = 0; s < 4; s++)
                    {
                        segments.Add(new LineSegment3d(this.Vertices[s].Point, this.Vertices[s + 4].Point));
                    }
                    if (!Fall && Skew3D.BoxWithTriangles == Skew3d)
                    {
                        var triangle = new LineSegment3d(this.Vertices[8].Point, this.Vertices[9].Point);
                        // The triangle edge is 8-9, unless that edge runs close to the world Z
                        // axis; in that case 9-10 is drawn instead.
                        if (Util.IsApproxParallelTo(triangle.Direction, Vector3d.ZAxis))
                        {
                            triangle = new LineSegment3d(this.Vertices[9].Point, this.Vertices[10].Point);
                        }

                        segments.Add(triangle);
                    }
                }
                else if ((!Fall && Skew3D.DoubleTriangles == Skew3d) || (Fall && Slope.DoubleTriangles == Slope))
                {
                    // The first triangle is closed, 0-1-2-0, while the second gets only two edges,
                    // 3-4-5.
                    segments.Add(new LineSegment3d(this.Vertices[0].Point, this.Vertices[1].Point));
                    segments.Add(new LineSegment3d(this.Vertices[1].Point, this.Vertices[2].Point));
                    segments.Add(new LineSegment3d(this.Vertices[2].Point, this.Vertices[0].Point));

                    segments.Add(new LineSegment3d(this.Vertices[3].Point, this.Vertices[4].Point));
                    segments.Add(new LineSegment3d(this.Vertices[4].Point, this.Vertices[5].Point));
                }

                return segments.Count > 0 ? segments : null;
            }
        }
        public override void TransformBy(Matrix3d matrix)
        {
            // The base call moves Start, End, any stored normal and the connection points. The
            // vertices and ribbon planes are moved here so the drawn outline stays with them.
            base.TransformBy(matrix);

            for (int v = 0; v < this.Vertices.Count; v++)
            {
                this.Vertices[v] = this.Vertices[v].TransformBy(matrix);
            }
            // Each ribbon plane receives the same matrix through its own TransformBy.
            foreach (RibbonPlane rib in this.RibbonPlanes)
            {
                rib.TransformBy(matrix);
            }
        }

        public override Component Clone()
        {
            // The copy shares the source's CompId, which it inherits through the base copy
            // constructor.
            return new Skew(this);
        }
    }
}
