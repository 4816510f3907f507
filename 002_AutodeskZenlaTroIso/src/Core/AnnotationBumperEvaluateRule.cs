/*
 * Scores one grid cell for a placed annotation. A bumper check cell owned by another component
 * yields the bumper-with-bumper penalty factor, every other cell yields zero, and IsForbidden
 * always returns false.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// When a annotation's bumper is next to other annotation's bumper
    /// </summary>
    class AnnotationBumperEvaluateRule : IntersectionEvaluateRule
    {
        public AnnotationBumperEvaluateRule()
        {
            Name = "AnnotationBumperEvaluateRule";
            Description = "Evaluate the penalty value for the case -- collision between Annotation bumpers ";
        }

        public override double Evaluate( long annoCompId, GridCell cell)
        {
            double ret = 0;

            // Comparing EffectiveId with annoCompId stops an annotation's own bumper from
            // penalizing itself.
            if( BaseCompBumpCheckGridCell.IsThisKind( cell ) && ( cell.EffectiveId != annoCompId ) ) 
            {
                ret = IntersectFactor.BumperWithBumper;
            }
            return ret;
        }

        public override bool IsForbidden()
        {
            return false;
        }


    }
}
