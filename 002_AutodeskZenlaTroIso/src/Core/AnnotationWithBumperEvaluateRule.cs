/*
 * Scores an annotation against bumper check cells of other components, returning the
 * AnnotationWithBumper factor for those cells and zero for all others. It uses the same test as
 * the bumper-with-bumper rule and differs only in the factor it returns.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// When a annotation is next to other annotation's bumper
    /// </summary>
    class AnnotationWithBumperEvaluateRule : IntersectionEvaluateRule
    {
        public AnnotationWithBumperEvaluateRule()
        {
            Name = "AnnotationWithBumperEvaluateRule";
            Description = "Evaluate the penalty value for the case -- Annotation with bumper collision ";
        }

        public override double Evaluate(long annoCompId, GridCell cell)
        {
            double ret = 0;

            // A bumper cell carrying the annotation's own id is excluded, so overlapping its own
            // bumper costs nothing.
            if (BaseCompBumpCheckGridCell.IsThisKind(cell) && (cell.EffectiveId != annoCompId))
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
