using System.Collections.Generic;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Config;


namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// A more specialized constraints manger interface.
    /// </summary>
    public interface IConstraintsManager
    {
        /// <summary>
        /// ModelHasLoops and EnableTransforms are read-only flags that callers check before asking
        /// for geometry changes.
        /// </summary>
        bool IsEnabled { get; }
        bool ModelHasLoops { get; }
        bool EnableTransforms { get; }

        IsoModel Model { get; }
        ModelType ModelType { get; }

        #region Geometry Operations - low level

        /// <summary>
        /// Shrinks the bodylength of the end point held in a pipe component.
        /// </summary>
        /// <param name="comp">Pipe Component to manipulate</param>
        /// <param name="diff">Vector specifying the amount to shrink</param>
        /// <param name="vType">Vec type</param>
        /// <returns>Geometry operation result structure</returns>
        GeomResult ShrinkPipe(IsoComponent comp, double diff, EndPointType vType);

        /// <summary>
        /// Stretches the bodylength of the end point held in a pipe component.
        /// </summary>
        /// <param name="comp">Pipe Component to manipulate</param>
        /// <param name="diff">Vector specifying the amount to stretch</param>
        /// <param name="vType">E.G. Desired state to be stretched out, sometimres Start point, or End point, or both </param>
        /// <returns>Geometry operation result structure</returns>
        GeomResult StretchPipe(IsoComponent comp, double diff, EndPointType vType);



        /// <summary>
        /// Scales a fitting in its two dimensions, keeps the ratio between the two dimensions however.
        /// Scale factor between 2 and 1/2
        /// </summary>
        /// <param name="comp">Fitting to manipulate</param>
        /// <param name="xScale">Ratio to shrink or stretch the fitting</param>
        /// <param name="yScale">Ratio to shrink or stretch the fitting</param>
        /// <returns>Status of the operation</returns>
        GeomStatus ScaleFitting(IsoComponent comp, double xScale, double yScale);

        #endregion
    }

    /// <summary>
    /// Turns a model Component into drawing entities for the Database it is given.
    /// </summary>
    public interface IEntityFactory
    {
        Database Database { get; set; }

        IEnumerable<DrawingEntity> AsEntities(Component component);
        /// <summary>
        /// Takes the entity list that AsEntities produced for the same component.
        /// </summary>
        void ApplyEntitySettings(Component component, IEnumerable<DrawingEntity> entities);
    }

    public interface IDrawAreaUtils
    {
        List<Extents3d> GetAllTablesExtents(IsoModel model);
        /// <summary>
        /// Returns null when no extents can be found; the table extents are passed in so callers
        /// can reuse the result of GetAllTablesExtents.
        /// </summary>
        Extents3d? FindExtents(IsoModel model, Point2d minNDa, Point2d maxNDa,
                               List<Extents3d> tabextents);
    }
}
