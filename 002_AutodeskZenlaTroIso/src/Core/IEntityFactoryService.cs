namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// An <see cref="IEntityFactory"/> with the service lifetime, as the Controller and the
    /// white-space manager hold it.
    /// </summary>
    public interface IEntityFactoryService : IService, IEntityFactory
    {
    }
}
