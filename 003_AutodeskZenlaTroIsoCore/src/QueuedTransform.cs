/*
 * Pairs an IsoComponent with the Matrix3d meant for it and an optional segment direction, held
 * together as one value-type entry.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    internal struct QueuedTransform
    {
        public IsoComponent Component;
        public Matrix3d Matrix;
        /// <summary>
        /// Nullable, so "no direction given" stays distinct from a zero-length vector.
        /// </summary>
        public Vector3d? SegDirection;

        public QueuedTransform(IsoComponent component, Matrix3d matrix, Vector3d? segDirection)
        {
            this.Component = component;
            this.Matrix = matrix;
            this.SegDirection = segDirection;
        }
    }
}
