/*
 * Holds a component's insulation as flattened drawing segments, each with its 3D and 2D end
 * points, a layer name, and links to sibling and other-side segments. Segment helpers choose which
 * end to draw from, a direction and an elbow angle point, depending on a positive or negative side
 * and the Opposite flag; Opposite also makes the reported length zero. CorrectLayerName rewrites
 * segment layers from the insulation configuration so they match whether the attached pipe run has
 * insulation or heat tracing.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using System.Collections.Generic;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class Insulation : Component
	{
		public bool AtachedToElbow = false;
		/// <summary>
		/// CorrectLayerName requires this to be set and its Representation to be a
		/// PipeRunComponent.
		/// </summary>
		public IsoComponent AttachedComponent = null;

		public bool IsFilterOut = false;

		public List<InsulationSegment> Segs = new List<InsulationSegment>();

        public Insulation() { }
        /// <summary>
        /// Segs becomes a new list holding the same segment objects, so editing a segment through
        /// the copy also changes it in obj.
        /// </summary>
        public Insulation(Insulation obj) :base (obj)
        {
            AtachedToElbow = obj.AtachedToElbow;
            AttachedComponent = obj.AttachedComponent;
            IsFilterOut = obj.IsFilterOut;
            Segs.AddRange(obj.Segs);
        }

        public override Component Clone()
        {
            return new Insulation( this );
        }

        public class InsulationSegment
		{
            public InsulationSegment() { }
            /// <summary>
            /// Read-only view of the list filled by BindOtherSide on both segments.
            /// </summary>
            public List<InsulationSegment> OtherSide { get { return otherSide; } }

			public Point3d OriginalPointStart;
			public Point3d OriginalPointEnd;
			public Point2d FlattenedPointStart;
			public Point2d FlattenedPointEnd;

			public bool IsForStubIn = false;

			public List<InsulationSegment> Sibling = new List<InsulationSegment>();
			List<InsulationSegment> otherSide = new List<InsulationSegment>();
            public bool Opposite = false;
            public string LayerName;

            /// <summary>
            /// Sibling and the other-side list are assigned by reference, so the copy and obj share
            /// those list objects and later bindings on either show in both.
            /// </summary>
            public InsulationSegment(InsulationSegment obj)
            {
                OriginalPointStart = obj.OriginalPointStart;
                OriginalPointEnd = obj.OriginalPointEnd;
                FlattenedPointStart = obj.FlattenedPointStart;
                FlattenedPointEnd = obj.FlattenedPointEnd;
                LayerName = obj.LayerName;

                Opposite = obj.Opposite;
                Sibling = obj.Sibling;
                otherSide = obj.otherSide;

                IsForStubIn = obj.IsForStubIn;
            }

            public InsulationSegment(Point2d flattenedStart, Point2d flattenedEnd, bool opposite = false)
			{
				FlattenedPointStart = flattenedStart;
				FlattenedPointEnd = flattenedEnd;
                Opposite = opposite;
			}

            /// <summary>
            /// Example: start (0,0), end (3,4) gives 5; any Opposite segment reports 0.
            /// </summary>
            public double FlattenedLength
            {
                get
                {
                    if( Opposite ) return 0;
                    return (FlattenedPointEnd - FlattenedPointStart).Length;
                }
            }

            /// <summary>
            /// Positive and non-opposite: start is FlattenedPointStart, the direction points from
            /// End toward Start (not normalized), and the elbow point is End. For start (0,0) and
            /// end (10,0) this gives direction (-10,0) and elbow (10,0). Negative mirrors the
            /// choice of ends. On opposite segments the elbow point is the returned start point
            /// itself.
            /// </summary>
            public void GetStartDisplayInfo( out Point2d flattenedStart, out Vector2d flattenedDir, out Point2d elbowAnglePoint, bool positive )
            {
                if (positive)
                {
                    if (Opposite == false)
                    {
                        flattenedStart = FlattenedPointStart;
                        flattenedDir = FlattenedPointStart - FlattenedPointEnd;
                        elbowAnglePoint = FlattenedPointEnd;
                    }
                    else // opposite
                    {
                        flattenedStart = FlattenedPointEnd;
                        flattenedDir = FlattenedPointEnd-FlattenedPointStart;
                        elbowAnglePoint = flattenedStart;
                    }
                }
                else // negative
                {
                    if (Opposite == false)
                    {
                        flattenedStart = FlattenedPointEnd;
                        flattenedDir = FlattenedPointEnd - FlattenedPointStart;
                        elbowAnglePoint = FlattenedPointStart;
                    }
                    else
                    {
                        flattenedStart = FlattenedPointStart;
                        flattenedDir = FlattenedPointStart - FlattenedPointEnd;
                        elbowAnglePoint = flattenedStart;
                    }
                }
            }

            /// <summary>
            /// Picks the same ends as GetStartDisplayInfo but returns no direction. For opposite
            /// segments the elbow point equals the returned end point.
            /// </summary>
            public void GetEndDisplayInfo( out Point2d flattenedEnd, out Point2d elbowAnglePoint, bool positive )
            {
                if( positive )
                {
                    if( Opposite == false )
                    {
                        flattenedEnd = FlattenedPointStart;
                        elbowAnglePoint = FlattenedPointEnd;
                    }
                    else
                    {
                        flattenedEnd = FlattenedPointEnd;
                        elbowAnglePoint = flattenedEnd;
                    }
                }
                else
                {
                    if( Opposite == false )
                    {
                        flattenedEnd = FlattenedPointEnd;
                        elbowAnglePoint = FlattenedPointStart;
                    }
                    else
                    {
                        flattenedEnd = FlattenedPointStart;
                        elbowAnglePoint = flattenedEnd;
                    }
                }
            }

            public double ShrinkLength { get; set; }

			/// <summary>
			/// Links both ways without a duplicate check, so calling it twice for the same pair
			/// adds each entry twice.
			/// </summary>
			public void BindOtherSide( InsulationSegment other )
			{
				otherSide.Add( other );
				other.otherSide.Add( this );
			}

			/// <summary>
			/// Symmetric and idempotent, using reference equality, so repeated calls leave one
			/// entry on each side.
			/// </summary>
			public void BindSibling( InsulationSegment sibling )
			{
				if( Sibling.Contains( sibling ) == false )
					Sibling.Add( sibling );

				if( sibling.Sibling.Contains( this ) == false )
					sibling.Sibling.Add( this );
			}
		}

		/// <summary>
		/// Only acts when the pipe lacks insulation, heat tracing or both. For example, a pipe with
		/// heat tracing but no insulation and double-line insulation on moves insulation-layer
		/// segments to the heat-tracing layer and skips the second block. With both missing,
		/// segments on either layer get a null layer name.
		/// </summary>
		public void CorrectLayerName( IsoInsulationConifg insulationConfig )
		{
			PipeRunComponent attachedPipe = AttachedComponent.Representation as PipeRunComponent;

			// correct layer name
			if( attachedPipe.HasInsulation == false || attachedPipe.HasHeatTracing == false )
			{
				if( attachedPipe.HasInsulation == false )
				{
					// Stays null unless double-line insulation is used and the pipe has heat
					// tracing, so matching segments lose their layer name.
					string heatTracingLineName = null;
					if( insulationConfig.UseDoubleLineInsulation &&	attachedPipe.HasHeatTracing )
						heatTracingLineName = insulationConfig.HeatTracingLineLayerName;

					foreach( InsulationSegment seg in Segs )
					{
						if( seg.LayerName == insulationConfig.InsulationLineLayerName )
						{
							seg.LayerName = heatTracingLineName;
						}
					}
				}

				if( attachedPipe.HasHeatTracing == false )
				{
					// Null unless double-line insulation is on and the pipe is insulated.
					string insulationLineName = null;
					if( insulationConfig.UseDoubleLineInsulation && attachedPipe.HasInsulation )
						insulationLineName = insulationConfig.InsulationLineLayerName;

					foreach( InsulationSegment seg in Segs )
					{
						if( seg.LayerName == insulationConfig.HeatTracingLineLayerName )
						{
							seg.LayerName = insulationLineName;
						}
					}
				}
			}
		}

	}
}
