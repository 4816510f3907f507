/*
 * Geometry and model lookups used when laying out and annotating an isometric drawing. Title-block
 * area helpers find the Draw area and derive a padded drawing rectangle or the smallest NoDraw
 * rectangle in its top-left region, which is taken as the north-arrow spot. Model helpers test
 * whether the first recorded start point lies on a new pipe or fitting, pick the line number to
 * show, and gather every component sharing a main/sub link. Small extension methods add null and
 * zero-vector checks.
 */
namespace Autodesk.ZenlaTro.Iso
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Autodesk.AutoCAD.DatabaseServices;
	using Autodesk.AutoCAD.Geometry;
	using Autodesk.ZenlaTro.Iso;
	using Autodesk.ZenlaTro.Iso.Config;
	using Autodesk.ZenlaTro.Iso.Core;
	using Autodesk.ZenlaTro.Iso.Data;
	using log4net;
	using System.Data;
	using System.Security.Cryptography;

	public static partial class Util
	{
		/// <summary>
		/// Shrinks the first Draw area by the padding on every side; with no Draw area an empty
		/// Extents3d comes back. Example: origin (0,0), 100 by 50, padding 5 and 2 gives (5,2) to
		/// (95,48).
		/// </summary>
		public static Extents3d GetDrawingAreaExtentsWithoutRestriction(IsoViewConfig viewConfig, double paddingX, double paddingY)
		{
			IsoTitleBlockArea drawArea = viewConfig.TitleBlockArea.DrawingAreas.FirstOrDefault<IsoTitleBlockArea>(a => (a.AreaType == Data.AreaType.Draw));
			if (drawArea == null)
				return new Extents3d();

			double x0		= drawArea.Origin[0];
			double y0		= drawArea.Origin[1];
			double width	= drawArea.Width;
			double height	= drawArea.Height;

			double padX = paddingX;
			double padY = paddingY;

			x0 += padX;
			width -= 2 * padX;
			y0 += padY;
			height -= 2 * padY;

			Point3d p0 = new Point3d(x0, y0, 0);
			// The corner is built from origin plus size, so with these values width 90 and height
			// 46 are added to (5,2).
			return new Extents3d(p0, p0 + new Vector3d(width, height, 0));
		}

		public static IsoTitleBlockArea GetNorthArrow(IsoViewConfig viewConfig)
		{
			IsoTitleBlockArea drawArea = viewConfig.TitleBlockArea.DrawingAreas.FirstOrDefault<IsoTitleBlockArea>(a => (a.AreaType == Data.AreaType.Draw));
			if (drawArea == null)
				return null;

			// Candidates for the north arrow are the NoDraw areas inside the title block.
			var noPlotAreas = viewConfig.TitleBlockArea.DrawingAreas.Where(a => Data.AreaType.NoDraw == a.AreaType);

			// Filter those rectangles which have the top left as no plot
			var final = noPlotAreas.Where(a => a.Origin[0] < drawArea.Origin[0] + drawArea.Width / 3
							  && a.Origin[1] > drawArea.Origin[1] + 2 * drawArea.Height / 3);
			// The smallest area wins, e.g. NoDraw rectangles of 20x20 and 10x10 give 100; with no
			// candidates the value stays 0.
			double northArrowDims = final.Count() > 0 ? final.Min(a => (a.Height * a.Width)) : 0;


			// Yields null when no candidate exists, since FirstOrDefault runs on an empty
			// sequence.
			return final.Where(a => FuzzyEqual(a.Height * a.Width, northArrowDims)).FirstOrDefault();
		}

		public static bool IsGroupedAnnotation(Component comp)
		{
			bool result = false;
			Annotation anno = comp as Annotation;
			if (anno != null)
			{
				// Only annotations carry a grouping flag; any other component reports false.
				result = anno.Scheme.Grouping;
			}

			return result;
		}

		public static Annotation GetAnnotationWithMinComponentId(List<Annotation> annotations)
		{
			// Returns null for an empty list.
			Annotation anno = annotations.OrderBy(c => c.CompId).FirstOrDefault();
			return anno;
		}

		public static bool IsStartPointOnModel(IsoModel model)
		{
			// Only the first stored start point is tested.
			if (Util.StartPoints == null || Util.StartPoints.Count < 1)
				return false;
			Point3d startPoint = Util.StartPoints.First();
			List<IsoComponent> components = new List<IsoComponent>();
			// Connectors, end connections, existing and continuation runs are skipped, so only new
			// pipe work counts.
			components.AddRange(model.Components.Where(isoComp => isoComp.Model is PipeRunComponent &&
				!(isoComp.Model is Connector) &&
				!IsEndConnection(isoComp.Model) &&
				!((PipeRunComponent)isoComp.Model).Existing &&
				!((PipeRunComponent)isoComp.Model).Continuation));

			foreach (IsoComponent comp in components)
			{
				Component component = comp.Model;
				if (component is Pipe)
				{
					Pipe pipe = (Pipe)component;
					var sp = pipe.Start.Point;
					var ep = pipe.End.Point;
					// A point lies on a segment when its distances to both ends add up to the
					// segment length: ends at 0 and 10 with the point at 4 give 4 + 6 = 10.
					var res = FuzzyEqual(startPoint.DistanceTo(sp) + startPoint.DistanceTo(ep), sp.DistanceTo(ep));
					if (res)
						return true;
				}
				if (component is Fitting)
				{
					Fitting fitting = (Fitting)component;
					var ps = fitting.GetConnectionPoints();
					foreach (var p in ps)
					{
						// For fittings the start point must coincide with one of the connection
						// points.
						var res = FuzzyZero(startPoint.DistanceTo(p));
						if (res)
							return true;
					}
				}
			}

			return false;
		}

		public static string GetLineNumber(IsoModel isomodel)
		{
			if (isomodel == null)
				throw new Exception("No model found");
			string path = isomodel.LineNumber;
			string lowpath = string.Empty;
			// In case that the line number is Managed by template and Index is a seperate Attribute then the LineNo + Index = 1 * - * A0BA -1-1

			IsoTitleBlockAttribute lineNumberAttr = isomodel.Controller.Config.Settings.TitleBlock.Attributes
				.Where(c => string.Compare(c.Tag, "LineNumber") == 0).FirstOrDefault();
			if (lineNumberAttr != null)
			{
				lowpath = isomodel.Attributes[lineNumberAttr.Key];
			}

			// The indexed value replaces the plain line number only when IsExtraIndexOnLineNumber
			// accepts the pair.
			if (IsExtraIndexOnLineNumber(path, lowpath))
			{
				return lowpath;
			}

			return path;
		}

		public static bool IsValidController(Controller controller)
		{
			if (controller == null || !controller.IsInitialized)
				return false;
			return true;
		}

		/// <summary>
		/// Gets the main / sub components of the component passed to the method.
		/// </summary>
		/// <param name="isomodel">IsoModel</param>
		/// <param name="comp">Component</param>
		/// <returns>The main/ sub component of the component or the same component it self.</returns>
		public static List<Component> GetWholeComponentWithMainAndSub(IsoModel isomodel, Component comp)
		{
			if (isomodel == null || comp == null)
				return null;
			// The main link is preferred; the sub link is used only when the main one is null.
			string guid = comp.Attributes[MAIN_COMPONENT] ?? comp.Attributes[SUB_COMPONENT];
			if (string.IsNullOrEmpty(guid))
				return null;

			// Matches ignore case, and sorting by whether a main link is present puts the main
			// components ahead of sub components.
			return isomodel.Components
				.Where(c => string.Compare(c.Model.Attributes[MAIN_COMPONENT], guid, true) == 0 ||
							string.Compare(c.Model.Attributes[SUB_COMPONENT], guid, true) == 0)
							.OrderByDescending(c => c.Model.Attributes[MAIN_COMPONENT] != null)
							.Select(c => c.Model).ToList();
		}

		/// <summary>
		/// Delegate whose argument is passed by reference, so the called function can replace the
		/// caller's value.
		/// </summary>
		public delegate TResult RefFunc<T, TResult>(ref T arg);

	}

	public static class ExtentionUtil
	{
		/// <summary>
		/// True when the reference is null.
		/// </summary>
		public static bool IsNull(this object obj)
		{
			return obj == null;
		}

		public static Vector3d GetSafeNormal(this Vector3d vec)
		{
			// A zero-length vector is handed back as it is instead of being normalized.
			if (vec.IsZeroLength())
				return vec;
			return vec.GetNormal();
		}
	}
}
