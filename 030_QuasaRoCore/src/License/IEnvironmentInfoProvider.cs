/*
 * Named source of string-keyed environment info, with a flag for inclusion in activation.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.License
{
    public interface IEnvironmentInfoProvider
    {
        bool IncludeInActivation { get; }
        string Name { get; }

        IDictionary<string, object> GetEnvironmentInfo();
    }
}
