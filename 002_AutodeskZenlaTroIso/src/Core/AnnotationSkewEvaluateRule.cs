/*
 * Returns the AnnotationWithSkew penalty for any grid cell marked as a skew cell and zero
 * otherwise, without checking which component owns the cell; IsForbidden always returns false.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    class AnnotationSkewEvaluateRule : IntersectionEvaluateRule
    {
        public AnnotationSkewEvaluateRule()
        {
            Name = "AnnotationSkewEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation + skew collision ";
        }

        public override double Evaluate( long annoCompId, GridCell cell)
        {
            double ret = 0;
           if (ComponentGridCell.IsSkewCell(cell))
            {
                ret = IntersectFactor.AnnotationWithSkew;
            }
            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }


    }
}
