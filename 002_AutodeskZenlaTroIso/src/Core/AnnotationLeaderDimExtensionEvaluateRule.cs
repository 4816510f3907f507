/*
 * Scores a cell for an annotation leader against dimension extension lines. A dimension extension
 * cell returns AnnotationLeaderWithDimensionExtension, any other cell returns zero, and
 * IsForbidden always returns false.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    class AnnotationLeaderDimExtensionEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationLeaderDimExtensionEvaluateRule()
        {
            Name = "AnnotationLeaderDimExtensionEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Leaderline + Dimension Extension Line collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
           
            double ret = 0;

            // The cell's owner is not compared with annoCompId, so extension lines of every
            // component, including the annotation's own, are penalized alike.
            if (ComponentGridCell.IsDimExtensionCell(cell))
            {
                ret = IntersectFactor.AnnotationLeaderWithDimensionExtension;
            }
            
            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }


    }
}
