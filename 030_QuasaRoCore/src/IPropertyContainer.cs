/*
 * Exposes an object's settings as a string-to-string dictionary.
 */
using System.Collections.Generic;

namespace QuasaRo.Core
{
    public interface IPropertyContainer
    {
        IDictionary<string, string> GetProperties();
    }
}
