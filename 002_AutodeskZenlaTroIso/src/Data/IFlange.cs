namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Marks a fitting that is a flange (any port count).
    /// </summary>
    public interface IFlange
    {
    }
}
