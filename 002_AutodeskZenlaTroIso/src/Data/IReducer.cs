namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Marks a fitting that is a reducer.
    /// </summary>
    public interface IReducer
    {
    }
}
