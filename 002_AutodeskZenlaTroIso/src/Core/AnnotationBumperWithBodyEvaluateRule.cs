/*
 * Scores one grid cell against an annotation. An annotation body cell belonging to a different
 * component returns the AnnotationWithBumper factor, any other cell returns zero, and IsForbidden
 * always returns false.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// When a annotation's bumper is next to other annotation's body
    /// </summary>
    class AnnotationBumperWithBodyEvaluateRule : AnnotationLeaderIntersectionEvaluateRule
    {
        public AnnotationBumperWithBodyEvaluateRule()
        {
            Name = "AnnotationBumperWithBodyEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation Bumper + Annotation Body collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double ret = 0;

            // Both tests must hold, so a body cell whose EffectiveId equals annoCompId is the
            // annotation's own body and scores 0.
            if (AnnotationGridCell.IsAnnotationBodyCell(cell) && (cell.EffectiveId != annoCompId))
            {
                ret = IntersectFactor.AnnotationWithBumper;
            }
            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }


    }
}
