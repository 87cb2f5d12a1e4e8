using System;

namespace QuasaRo.UI.Mvc.Models.Search
{
    /// <summary>
    /// Content-type prefix (e.g. "image/") of a <see cref="MediaTypeGroup"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MediaTypeGroupIdentifierAttribute : Attribute
    {
        public string StartsWithString { get; }

        public MediaTypeGroupIdentifierAttribute(string startsWithString)
        {
            StartsWithString = startsWithString;
        }
    }
}
