/*
 * Disposable service that finds identities as claim descriptors, given a search string and a
 * maximum hit count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Security;

namespace QuasaRo.Web.Security
{
    public interface IIdentityDescriptorService : IDisposable
    {
        Task<IList<IClaimDescriptor>> FindIdentitiesAsync(string searchString, int maxHits);
    }
}
