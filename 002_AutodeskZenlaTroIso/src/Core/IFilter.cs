namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// A pipeline step: reads from its Source and is itself the source of the next step.
    /// </summary>
    public interface IFilter<T> : ISource<T>, ISink<T>
    {
    }
}
