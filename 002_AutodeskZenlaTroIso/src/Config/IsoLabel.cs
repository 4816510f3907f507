namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Label entry of a data list.
    /// </summary>
    public class IsoLabel
    {
    }
}
