using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using System;
using System.Linq;
namespace Autodesk.ZenlaTro.Iso
{
	public static partial class Util
	{
		/// <summary>
		/// <para>If the isocomponent is connected to a Reference Dimension Component, then
		/// it must show the representation of the same.
		/// </para>
		/// 
		/// <para>
		/// Requirement : 2387 - Plant 3D - Reference Dimensions - should conditionally display the REF DIM "Component" based on coded QA rules  
		/// Modified code for Requirement: 3183 Plant 3D - Reference Dimensions – should not be shown at line feed if single line
		/// </para>	
		/// </summary>
		/// <param name="model">The iso model containing the isocomponent</param>
		/// <param name="comp">The isocomponent whose connected dimension is to be displayed.</param>
		/// <returns>bool</returns>
		public static bool ShowReferenceDimensionComponent(IsoModel model, IsoComponent comp)
		{
			// A component may be tied to a reference dimension component either through a
			// ReferenceDimension relation or through a dimension flagged IsReferenceDimension;
			// with neither, nothing is shown.
			IsoComponent isoComponent = model.FindRelated(RelationType.ReferenceDimension, comp).FirstOrDefault<IsoComponent>();
			if (isoComponent == null)
			{
				if (!model.FindRelated(RelationType.Dimensions, comp).Select(o => o.Model).OfType<Dimension>().Any(dim => dim.IsReferenceDimension))
				{
					return false;
				}
			}
			else if (!Enumerable.Any<IsoComponent>(model.FindRelated(RelationType.Dimensions, isoComponent)))
			{
				return false;
			}
			// From here comp.Model is taken to be a ReferenceDimensionComponent; any other type
			// ends in a null dereference.
			ReferenceDimensionComponent modelComponent = comp.Model as ReferenceDimensionComponent;
			if (modelComponent.IsOnSameLineNumber)
			{
				// On the same line number, a point on the reference that another component
				// connects to means the line continues there, so no component is drawn at the line
				// feed.
				if (Enumerable.Any<IsoComponent>(model.Components, isoComp => isoComp.Model.DynamicConnectionPoints.Contains(modelComponent.PointOnRef)))
				{
					return false;
				}
				(comp.Representation as ReferenceDimensionComponent).Text = string.Format("Line number : {0}", model.LineNumber);
			}
			return true;
		}

		/// <summary>
		/// Checks "Extension Line" of Reference Dimension Pipe overlapping with "Dimension Line" of associated Dimension
		/// If yes, then hide the respective extension lines.
		/// </summary>
		/// <param name="model">The model as a Data Class</param>
		/// <param name="referenceDimensionComp">The IsoComponent of Dimension</param>
		public static void CheckReferenceDimensionCompOverlapWithDimensionLine(IsoModel model, IsoComponent referenceDimensionComp)
		{
			if (model == null || referenceDimensionComp == null)
				return;

			// Find the IsoComponent containing Reference Dimension Pipe
			var relRefDimPipeIsoComp = model.FindRelated(RelationType.All, referenceDimensionComp)
				.FirstOrDefault(comp => (comp.Model is ReferenceDimensionPipe));

			// Assumes a related ReferenceDimensionPipe exists; FirstOrDefault returning null ends
			// in an exception here.
			var relRefDimPipeIsoRep = relRefDimPipeIsoComp.Representation as ReferenceDimensionPipe;
			if (relRefDimPipeIsoRep.IsShowExtensionLine)
			{
				// Find the Reference Dimension Component connected to the Reference Dimension Pipe
				var relRefDimPipeCompIsoComp = model.FindRelated(RelationType.ConnectsTo, relRefDimPipeIsoComp).Where(o => o.Model is ReferenceDimensionComponent).FirstOrDefault();

				// The connected Reference Dimension Component must exist and be visible
				if (relRefDimPipeCompIsoComp != null && ShowReferenceDimensionComponent(model, relRefDimPipeCompIsoComp))
				{
					var relRefDimCompIsoGeo = relRefDimPipeCompIsoComp.Representation as ReferenceDimensionComponent;
					var dimRep = referenceDimensionComp.Representation as Dimension;
					LineSegment3d extLine = new LineSegment3d(relRefDimCompIsoGeo.Start, relRefDimCompIsoGeo.End);
					Vector3d ortogDir = GetDirection(relRefDimCompIsoGeo);
					// Extension lines are suppressed only when the reference component runs along
					// the dimension's own extension line; otherwise they cannot coincide.
					if (IsApproxParallelTo(ortogDir, dimRep.RibbonPlane.ExtensionLines[0].Direction)) // Matching Orientation
					{
						// Start is checked first, so when both ends lie on the line only index 0
						// is suppressed.
						if (extLine.IsOn(dimRep.RibbonPlane.DimensionLine.StartPoint) || extLine.IsOn(dimRep.Start.Point))
						{
							dimRep.ExtensionLinesSupressStatus[0] = true;
						}
						else if (extLine.IsOn(dimRep.RibbonPlane.DimensionLine.EndPoint) || extLine.IsOn(dimRep.End.Point))
						{
							dimRep.ExtensionLinesSupressStatus[1] = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows both the ends of the dimension pipe, irrespective of whether it is connected to any component or not.
		/// </summary>
		/// <param name="model">The IsoModel.</param>
		/// <param name="dummyPipeRep">The component representation of reference dimension pipe.</param>
		/// <param name="dummyPipeGeo">The model of reference dimension pipe.</param>
		/// <param name="refdimcomp">The connected reference dimension component.</param>
		/// <param name="dummyPipeDimRep">For dimension between end point of and other component.</param>
		/// <remarks>
		/// Requirement 4447.
		/// </remarks>
		private static void ShowReferenceDimensionExtLine(IsoModel model, ReferenceDimensionPipe dummyPipeRep,
			ReferenceDimensionPipe dummyPipeGeo, Component refdimcomp, ref Dimension dummyPipeDimRep)
		{
			// Both ends start visible; only the reference pipe joined at this pipe's start may
			// have a line hidden below.
			dummyPipeDimRep.ExtensionLinesSupressStatus[0] = false;
            dummyPipeDimRep.ExtensionLinesSupressStatus[1] = false;

			var refDimPipeComp = model.Components.FirstOrDefault(isoComp => isoComp.Model is ReferenceDimensionPipe && isoComp.Model.End.Point == dummyPipeGeo.Start.Point);
			LineSegment3d dummyPipeDimLn = new LineSegment3d(dummyPipeRep.Start.Point, dummyPipeRep.End.Point);
			// An extension line not starting on the dummy pipe line is pulled back to the ribbon
			// plane end so it meets the pipe.
			if (!dummyPipeDimLn.IsOn(dummyPipeDimRep.ExtensionLines[0].StartPoint))
			{
				dummyPipeDimRep.Start = new IsoPoint3d(dummyPipeDimRep.RibbonPlane.Start);
			}
			if (!dummyPipeDimLn.IsOn(dummyPipeDimRep.ExtensionLines[1].StartPoint))
			{
				dummyPipeDimRep.End = new IsoPoint3d(dummyPipeDimRep.RibbonPlane.End);
			}
			if (refDimPipeComp == null)
			{
				return;
			}

			var refDimDummyPipeRep = refDimPipeComp.Representation as ReferenceDimensionPipe;
			if (!refDimDummyPipeRep.IsShowExtensionLine)
			{
				var dim = model.FindRelated(RelationType.Dimensions, refDimPipeComp).FirstOrDefault();
				if (dim == null)
				{
					return;
				}
				var refdim = dim.Representation as Dimension;
				// The neighbouring pipe hides its extension lines, so its dimension's end line,
				// which meets this pipe's start, is suppressed to avoid drawing it twice.
				refdim.ExtensionLinesSupressStatus[1] = true;
			}
		}

		/// <summary>
		/// <para>Reloates the extension lines of Reference Dimension Pipe. Checks whether start and end points
		/// overlaps with other referenec dimension pipe.</para>
		/// </summary>
		/// <param name="model">Instance of Iso Model</param>
		/// <param name="dummyPipeRep">Representation of IsoComponent Pipe of Reference dimension pipe</param>
		/// <param name="refDimConnectedCompRep">Representation of IsoComponent connected(directly connected) to Reference dimension pipe</param>
		/// <param name="nonRefDimConnectedCompRep">Representation of IsoComponent connected(directly connected to refDimConnedtedCompRep) to refDimConnectedCompRep</param>
		/// <param name="scaleFactor">The scale factor</param>
		/// <param name="dummyPipeDimRep">Representation of Dimension related to Reference dimension pipe</param>
		private static void RelocateReferenceDimensionsExtlineHelper(IsoModel model, ReferenceDimensionPipe dummyPipeRep,
		Component refDimConnectedCompRep, Component nonRefDimConnectedCompRep, double scaleFactor, ref Dimension dummyPipeDimRep)
		{
			Vector3d extensionLineDirection;

			// Check for Generic Component only as in some cases the non reference dimension connected component can be null.
			if (refDimConnectedCompRep is Connector && nonRefDimConnectedCompRep != null)
			{
				dummyPipeDimRep.ExtensionLinesSupressStatus[0] = true;
				dummyPipeDimRep.ExtensionLinesSupressStatus[1] = true;
				Vector3d dimVec = dummyPipeDimRep.NormalVector;
				Component tmpRep = model.Components.Select(o => o.Representation).FirstOrDefault(rep => rep is Dimension
				&& IsReferenceDimensionStuff(rep) && FuzzyEqual(rep.NormalVector, dimVec));

				// With no reference dimension sharing this normal, the direction is the normal of
				// the plane spanned by the pipe and dimension normals, i.e. perpendicular to both.
				if (tmpRep == null)
				{
					// Fall back logic to render some so called reference dimension between pipe(i.e reference dimension pipe) and 
					// reference dimension components or pipe.
					using (BoundedPlane compPlane = new BoundedPlane(dummyPipeRep.Start.Point, dummyPipeRep.NormalVector, dummyPipeDimRep.NormalVector))
					{
						extensionLineDirection = compPlane.Normal; // Orientation of the extension line.
					}
				}
				else
				{
					extensionLineDirection = (tmpRep as Dimension).ExtensionLines[0].Direction;
				}
			}
			else
			{
				using (LineSegment3d refDimConLine = new LineSegment3d(refDimConnectedCompRep.Start.Point, refDimConnectedCompRep.End.Point))
				{
					// The end touching the connected component keeps its extension line; the free
					// end's line is hidden.
					if (refDimConLine.IsOn(dummyPipeRep.Start))
					{
						dummyPipeDimRep.ExtensionLinesSupressStatus[0] = false;
						dummyPipeDimRep.ExtensionLinesSupressStatus[1] = true;
					}
					else if (refDimConLine.IsOn(dummyPipeRep.End))
					{
						dummyPipeDimRep.ExtensionLinesSupressStatus[0] = true;
						// For derived ReferenceDimensionComp, both the extension line end points need to be hidden
						if (FuzzyZero(refDimConLine.Length) && refDimConnectedCompRep is ReferenceDimensionComponent)
						{
							dummyPipeDimRep.ExtensionLinesSupressStatus[1] = true;
						}
						else
						{
							dummyPipeDimRep.ExtensionLinesSupressStatus[1] = false;
						}
					}
				}
				using (LineSegment3d dummyPipeDimLn = new LineSegment3d(dummyPipeRep.Start.Point, dummyPipeRep.End.Point))
				{
					BoundedPlane ortho = null;
					// Input lines should not be parallel and not be same points
					if (DoesComposePlane(dummyPipeDimLn, refDimConnectedCompRep.Start.Point))
					{
						ortho = new BoundedPlane(dummyPipeRep.Start.Point, dummyPipeRep.End.Point, refDimConnectedCompRep.Start.Point);
					}
					else if (DoesComposePlane(dummyPipeDimLn, refDimConnectedCompRep.End.Point))
					{
						ortho = new BoundedPlane(dummyPipeRep.Start.Point, dummyPipeRep.End.Point, refDimConnectedCompRep.End.Point);
					}
					else
					{
						ortho = new BoundedPlane(dummyPipeRep.Start.Point, dummyPipeDimLn.Direction, refDimConnectedCompRep.Start.Direction);
					}

					extensionLineDirection = ortho.Normal; // Orientation of the extension line.
					ortho.Dispose();
				}
			}

			LineSegment3d startExtLine = new LineSegment3d(dummyPipeRep.Start.Point, extensionLineDirection);
			LineSegment3d endExtLine = new LineSegment3d(dummyPipeRep.End.Point, extensionLineDirection);

			// Overriding reference dimension exe and ext values
			dummyPipeDimRep.OverrideReferenceDimensionExtStyle = true;
			dummyPipeDimRep.ReferenceDimensionExe = model.Controller.Config.Settings.DefaultTheme.Dimensions.RefDimExe;
			dummyPipeDimRep.ReferenceDimensionExo = model.Controller.Config.Settings.DefaultTheme.Dimensions.RefDimExo;

			Point3d textPosition = dummyPipeDimRep.TextPosition;
			// The text moves by the offset from the dimension line midpoint to the pipe centre,
			// keeping its place relative to the line.
			dummyPipeDimRep.TextPosition = textPosition.TransformBy(Matrix3d.Displacement(dummyPipeDimRep.RibbonPlane.DimensionLine.MidPoint.GetVectorTo(dummyPipeRep.CenterPoint)));
			// Scaling about the start point stretches each extension line by the style scale, e.g.
			// 2.0 doubles its length while the pipe end stays fixed; the midpoint then sets the
			// new dimension end.
			startExtLine.ScaleBy(scaleFactor, startExtLine.StartPoint);
			endExtLine.ScaleBy(scaleFactor, endExtLine.StartPoint);
			dummyPipeDimRep.End = new IsoPoint3d(endExtLine.MidPoint);
			dummyPipeDimRep.Start = new IsoPoint3d(startExtLine.MidPoint);
			// The ribbon plane copies the extension lines as recomputed from the new Start and
			// End, and the dimension line is laid on the pipe itself.
			dummyPipeDimRep.RibbonPlane.ExtensionLines[0] = new LineSegment3d(dummyPipeDimRep.ExtensionLines[0].StartPoint, dummyPipeDimRep.ExtensionLines[0].EndPoint);
			dummyPipeDimRep.RibbonPlane.ExtensionLines[1] = new LineSegment3d(dummyPipeDimRep.ExtensionLines[1].StartPoint, dummyPipeDimRep.ExtensionLines[1].EndPoint);
			dummyPipeDimRep.RibbonPlane.DimensionLine = new LineSegment3d(dummyPipeRep.Start, dummyPipeRep.End);
			startExtLine.Dispose();
			endExtLine.Dispose();
		}

		/// <summary>
		/// <para>Checks wether linesegment3d composes a plane or not.</para>
		/// </summary>
		/// <param name="line"><see cref="LineSegment3d"/></param>
		/// <param name="point"><see cref="Point3d"/> </param>
		private static bool DoesComposePlane(LineSegment3d line, Point3d point)
		{
			// A zero-length line has no direction, so no plane can be formed.
			if (FuzzyZero(line.Length))
			{
				return false;
			}
			using (LineSegment3d extLine = new LineSegment3d(line.StartPoint, point))
			{
				// A point on the line, or collinear with it, leaves the plane undefined.
				if (FuzzyZero(extLine.Length) || line.Direction.IsParallelTo(extLine.Direction))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// <para>Recursively call this function to relocate the extension lines of the reference dimensions.
		/// overlapping. Case Rotate either the reference dimension pipe or the reference dimension.</para>
		/// </summary>
		/// <param name="model">The Iso Model</param>
		/// <param name="dummyPipeComp">The Reference Dimension Pipe IsoComponent</param>
		/// <param name="dummyPipeDimComp">The Reference Dimension IsoComponent</param>
		/// <param name="dim">The Dimension</param>
		/// <param name="connectedRefDim">The Reference dimension connected to Reference dimension pipe</param>
		/// <param name="connectedNonRefDim">The non-reference dimension connected to refdimconnectedcomp</param>
		/// <param name="scaleFactor">The Scale Factor</param>
		/// <param name="tryCnt">Recursion count</param>
		private static void RecursivelyRelocateReferenceDimensions(IsoModel model, IsoComponent dummyPipeComp,
		IsoComponent dummyPipeDimComp, ref Dimension dim, Component connectedRefDim, Component connectedNonRefDim,
		double scaleFactor, int tryCnt = 0)
		{
			// At most three passes run (tryCnt 0, 1, 2); on the fourth call the dimension is left
			// as the last pass set it, overlapping or not.
			if (3 == tryCnt)
			{
				return;
			}
			tryCnt++;
			var refDimDummyPipeRep = dummyPipeComp.Representation as ReferenceDimensionPipe;
			Dimension clonedOldDim = null;
			if (refDimDummyPipeRep.IsShowExtensionLine)
			{
				ShowReferenceDimensionExtLine(model, refDimDummyPipeRep,
					dummyPipeComp.Model as ReferenceDimensionPipe, connectedRefDim, ref dim);
			}
			else
			{
				clonedOldDim = dim.Clone() as Dimension;
				RelocateReferenceDimensionsExtlineHelper(model, refDimDummyPipeRep, connectedRefDim, connectedNonRefDim, scaleFactor, ref dim);
			}
			// Overlap is tested against the state produced above; on a hit the next pass takes the
			// other branch or a rotated dimension, so each retry changes the layout before
			// rechecking.
			if (CheckIfHasOverlap(model, dim, refDimDummyPipeRep.IsShowExtensionLine))
			{
				// Only the relocate branch clones, so a non-null clone means relocation was tried;
				// it is undone and extension lines are turned on so the next pass uses
				// ShowReferenceDimensionExtLine instead.
				if (clonedOldDim != null)
				{
					dim = clonedOldDim;
					refDimDummyPipeRep.IsShowExtensionLine = true;
				}
				else
				{
					// Reached when extension lines were already shown; the dimension turns a
					// quarter turn about the pipe before the next attempt.
					RoateReferenceDimensionPipe(model, refDimDummyPipeRep, ref dim);
				}
				RecursivelyRelocateReferenceDimensions(model, dummyPipeComp, dummyPipeDimComp, ref dim, connectedRefDim, connectedNonRefDim, scaleFactor, tryCnt);
			}
		}

		/// <summary>
		/// <para>Relcoates and rotate the Reference Dimension Pipe of Reference Dimensions </para>
		/// </summary>
		/// <param name="model">The Iso Model</param>
		/// <param name="dummyPipeComp">The Reference Dummy Pipe Component</param>
		/// <remarks>
		/// 2. CASE 1 :
		/// If dimension line overlapping with extension line of the connected reference dimension component, 
		/// shorten the arrow of dimension line of connected reference dimension component to not overlap and suppress the extension line of connected reference dimension pipe.
		/// 
		/// Find scenarios where the extension line needs to be suppressed.
		/// KEY: SUPPRESS THE CORRECT EXTENSION LINE. THIS IS SERIOUS LOGIC HERE.
		/// HELP:
		/// Start Point is on the Extension line of the associated Dimension
		/// => Suppress the Start Point and Move End Point
		/// End Point is on the Extension line of the associated Dimension
		/// => Suppress the End Point and Move Start Point
		/// Middle Point is overlapped by the Dimension Line
		/// => Note: Duplication not allowed, change the Start/End Extension Lines (Move them).
		/// => Do not Suppress Start/End point.
		/// 
		/// In this iteration we will not suppress both the points, but would allow modification in scale in the second capture
		/// </remarks>
		public static void RelocateReferenceDimensions(IsoModel model, IsoComponent dummyPipeComp)
		{
			ReferenceDimensionPipe dummyPipeRep = dummyPipeComp.Representation as ReferenceDimensionPipe;
			if (dummyPipeRep == null)
				return;
            var relRefDimDimComp = model.FindRelated(RelationType.Dimensions, dummyPipeComp).FirstOrDefault();
            if (relRefDimDimComp == null)
				return;
			Dimension dimRep = relRefDimDimComp.Representation as Dimension;
            if (dimRep == null || !dimRep.IsReferenceDimension)
                return;

			// The extension style depends on metric or imperial coordinates; its Scale sets the
			// extension line length.
			IsoUnitsConfigInfo ext = model.Controller.Config.Settings.Units.RefDimExtensionStyle;
			bool metric = model.Units.Coordinates.IsMetric;
			string styleName = ext[metric];
			IsoUnitsStyle style = model.Controller.Config.Settings.Units.FindStyle(styleName, metric);

			var refDimConnectedComp = model.FindRelated(RelationType.ConnectsTo, dummyPipeComp).Select(o => o.Representation);
			var refDimConnectedCompToTheDimensionPipe = refDimConnectedComp.Where(o => IsReferenceDimensionStuff(o));
			Component connectedNonRefDim = null;
			var connectedGenericComponent = refDimConnectedComp.FirstOrDefault(o => !IsReferenceDimensionStuff(o));
			Component connectedRefDim = null;
			if (connectedGenericComponent == null)
			{
				if (refDimConnectedCompToTheDimensionPipe.Any(o => o is Connector))
				{
					connectedRefDim = refDimConnectedCompToTheDimensionPipe.FirstOrDefault(o => (o is Pipe));
				}
				else
				{
					// With no connector, only a pipe sharing an end point with the dummy pipe
					// counts; the equality compares the point objects as the operator defines it,
					// with no tolerance.
					connectedRefDim = refDimConnectedCompToTheDimensionPipe.FirstOrDefault(o => (o is Pipe && (o.Start == dummyPipeRep.Start || o.End == dummyPipeRep.Start
					|| o.Start == dummyPipeRep.End || o.End == dummyPipeRep.End)));
				}
			}
			else
			{
				connectedRefDim = refDimConnectedCompToTheDimensionPipe.FirstOrDefault();
				connectedNonRefDim = connectedGenericComponent;
			}

			// Without a reference-dimension neighbour there is nothing to measure from, so the
			// dimension stays unchanged.
			if (connectedRefDim == null)
			{
				return;
			}
			// The relocation works on a clone, and the clone is written back only after every
			// retry, so passes that return early inside the helpers still leave a complete
			// representation.
			Dimension dummyPipeDimClonedRep = relRefDimDimComp.Representation.Clone() as Dimension;
			RecursivelyRelocateReferenceDimensions(model, dummyPipeComp, relRefDimDimComp,ref dummyPipeDimClonedRep, connectedRefDim, connectedNonRefDim, style.Scale);
			relRefDimDimComp.Representation = dummyPipeDimClonedRep;
        }

		/// <summary>
		/// Rotates the reference dimension about the reference dimension pipe
		/// </summary>
		/// <param name="model">The IsoModel</param>
		/// <param name="dummyPipeRep">The representation of IsoComponent Reference Dimension Pipe</param>
		/// <param name="dummyPipeDimRep">The reference dimension to rotate</param>
		private static void RoateReferenceDimensionPipe(IsoModel model, ReferenceDimensionPipe dummyPipeRep, ref Dimension dummyPipeDimRep)
		{
			// Minus half pi turns the dimension 90 degrees clockwise about the pipe axis, taken as
			// an infinite line through its ends.
			dummyPipeDimRep.RotateBy(-System.Math.PI / 2, new LineSegment3d(dummyPipeRep.Start.Point, dummyPipeRep.End.Point));
		}

        /// <summary>
        /// Check whether two lines overlap
        /// </summary>
        /// <param name="line0">First Line</param>
        /// <param name="line1">Second Line</param>
        /// <returns>True if both the lines overlap</returns>
        private static bool CheckIfHasOverlapHelper(LineSegment3d line0, LineSegment3d line1)
        {
            LinearEntity3d overlapEntity = line0.Overlap(line1);
            // Only an overlap of positive length counts; lines touching at a single point do not.
            if (overlapEntity is LineSegment3d overlapLine && overlapLine.Length > 0)
            {
                return true;
            }

            return false;
        }

		private static Point3d GetXY3D(Point3d isopt, Plane viewplane, Matrix3d viewxform)
		{
			// Project onto plane
			isopt = isopt.OrthoProject(viewplane);

			// Transform to view
			isopt = isopt.TransformBy(viewxform);
			
			return isopt;
		}
	}
}
