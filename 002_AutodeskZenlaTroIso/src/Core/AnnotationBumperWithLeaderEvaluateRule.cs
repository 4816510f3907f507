/*
 * Penalizes an annotation whose cell lands on a leader owned by another component, whether an
 * annotation leader or a dimension text leader, using the AnnotationWithBumper factor; every other
 * cell scores zero.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    class AnnotationBumperWithLeaderEvaluateRule : IntersectionEvaluateRule
    {
        public AnnotationBumperWithLeaderEvaluateRule()
        {
            Name = "AnnotationBumperWithLeaderEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Bumper + Leader collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double ret = 0;

            if (AnnotationGridCell.IsAnnotationLeaderCell(cell) || ComponentGridCell.IsDimTextLeaderCell(cell))
            {
                // Leaders owned by the component given as annoCompId are skipped, so an annotation
                // is not penalized by its own leader.
                if (cell.EffectiveId != annoCompId)
                {
                    ret = IntersectFactor.AnnotationWithBumper;
                }
            }

            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }
    }
}
