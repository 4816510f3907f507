namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Marks a fitting that is part of a composite valve; its parent is named in the MAIN-/SUB-COMPONENT attributes.
    /// </summary>
    public interface ISubComponent
    {
    }
}
