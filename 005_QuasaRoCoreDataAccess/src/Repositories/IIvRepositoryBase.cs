namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>Defines base interface for IV repository.</summary>
    public interface IIvRepositoryBase : IRepository
    {
        /// <summary>
        /// Gets or sets repository factory. This may be passed to repository
        /// via DI constructor injection but this is introduced here due to those 
        /// situations what can't be solved via constructor injection.
        /// </summary>
        IRepositoryFactory RepositoryFactory { get; set; }
    }
}
