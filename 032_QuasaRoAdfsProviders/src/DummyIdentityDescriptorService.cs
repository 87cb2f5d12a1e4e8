/*
 * Turns a search string into at most one name claim by echoing the cleaned input back, without
 * looking anything up. The input loses its surrounding spaces and trailing asterisks first, and
 * input that ends up blank yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Common.Security;
using QuasaRo.Web.Security;

namespace QuasaRo.Adfs.Providers
{
    internal class DummyIdentityDescriptorService : IIdentityDescriptorService
    {
        public Task<IList<IClaimDescriptor>> FindIdentitiesAsync(string searchString, int maxHits)
        {

            if (searchString != null)
            {
                searchString = searchString.Trim(new char[] { ' ' });
                // Spaces are trimmed on both sides of this step, so " bob *" becomes "bob *", then
                // "bob ", then "bob".
                searchString = searchString.TrimEnd(new char[] { '*' });
                searchString = searchString.Trim(new char[] { ' ' });
            }

            // This covers null and also input such as "**" that trims to nothing; either case
            // gives an empty array rather than null.
            if (string.IsNullOrWhiteSpace(searchString))
            {
                return Task.FromResult<IList<IClaimDescriptor>>(new IClaimDescriptor[0]);
            }
            return Task.FromResult<IList<IClaimDescriptor>>(new IClaimDescriptor[]{
                new ClaimDescriptor(){
                    ClaimType = ClaimTypes.Name,
                    ClaimValue = searchString,
                    DisplayName = searchString
                }
            });
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A plain mutable holder that is visible only to this service and is filled by an object
        /// initializer.
        /// </summary>
        private class ClaimDescriptor : IClaimDescriptor
        {
            public string ClaimType { get; set; }
            public string ClaimValue { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
