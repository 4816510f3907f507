/*
 * Pairs a geometry status with an offset returned alongside it.
 */
namespace Autodesk.ZenlaTro.Iso.Data
{
    public struct GeomResult
    {
        public GeomStatus Status;
        public double Offset;

        public GeomResult(GeomStatus status, double offset)
        {
            Status = status;
            Offset = offset;
        }
    }    
}
