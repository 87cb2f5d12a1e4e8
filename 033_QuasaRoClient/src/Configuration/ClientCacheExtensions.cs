/*
 * Enums naming the cache kinds and expiration modes that cache policies use.
 */
namespace QuasaRo.Client.Configuration
{
    public enum ClientCacheTypes
    {
        Media,

        MediaItem,
    }

    public enum ClientCacheExpirations
    {
        Absolute,

        Sliding,
    }
}
