/*
 * Candidate annotation position with its search priority; Current marks the placement whose
 * penalty gets summed.
 */
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class PlacementInfo
    {
        public WSAnnotationData2D AnnotationData2D { get; set; }

        public double Priority { get; set; }

        public bool Current { get; set; }

        public double PositionParamOnPipe { get; set; }
    }
}
