/*
 * Scores a cell for an annotation leader against dimension main lines. Any dimension main line
 * cell yields the AnnotationLeaderWithDimension factor, and any other cell yields zero.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    class AnnotationLeaderDimEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationLeaderDimEvaluateRule()
        {
            Name = "AnnotationLeaderDimEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Leaderline + Dimension collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
           
            double ret = 0;

            // There is no EffectiveId check here, so a dimension main line costs the same penalty
            // whichever component owns it.
            if (ComponentGridCell.IsDimMainLineCell(cell))
            {
                ret = IntersectFactor.AnnotationLeaderWithDimension;
            }
            
            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }


    }
}
