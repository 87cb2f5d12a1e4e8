using Microsoft.Owin;

namespace Valnomex.CookieStorage
{
    /// <summary>
    /// Any object which is serializable with JSON.NET and intended to be stored in a cookie or read from the querystring
    /// should implement this interface. 
    /// </summary>
    public interface ICookieStorageItem
    {
        /// <summary>
        /// The middleware writes the cookie only when this is true, and it resets it to false after
        /// reading from a cookie.
        /// </summary>
        bool IsDirty { get; set; }
        void UpdateFromQueryStringParameters(IReadableStringCollection query);
    }
}
