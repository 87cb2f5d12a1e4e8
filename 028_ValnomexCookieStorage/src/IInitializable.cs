namespace Valnomex.CookieStorage
{
    /// <summary>
    /// Traditionally, CookieStorageMiddleware will emit new default instances if a cookie does not exist, or fail to deserialize. 
    /// However, that then prevents us from evaluating the default state once, and hence we can consume/process it more than once.
    /// </summary>
    public interface IInitializable
    {
        /// <summary>
        /// Called on every handled request after Current is set and before later middleware runs,
        /// whether the item came from a cookie or is new.
        /// </summary>
        void Initialize();
    }
}
