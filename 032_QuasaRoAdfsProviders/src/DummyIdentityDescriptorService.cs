using System;
using System.Collections.Generic;
using QuasaRo.Web.Security;

namespace QuasaRo.Adfs.Providers
{
    internal class DummyIdentityDescriptorService : IIdentityDescriptorService
    {
        /// <summary>
        /// Returns at most one identity whatever maxHits is, and always a new array, never null.
        /// </summary>
        public IList<IIdentityDescriptor> FindIdentities(string searchString, int maxHits)
        {

            if (searchString != null)
            {
                searchString = searchString.Trim(new char[] { ' ' });
                // Trailing '*' is trimmed after outer spaces, so "bob* " becomes "bob"; the second
                // trim then removes spaces left before the wildcard, as in "bob *".
                searchString = searchString.TrimEnd(new char[] { '*' });
                searchString = searchString.Trim(new char[] { ' ' });
            }

            // Also covers null input and text that was only spaces and wildcards.
            if (string.IsNullOrWhiteSpace(searchString))
            {
                return new IIdentityDescriptor[0];
            }
            return new IIdentityDescriptor[]{
                new IdentityDescriptor(){
                    Identity = searchString,
                    DisplayName = searchString,
                    Type = IdentityType.UserName
                }
            };
        }
    }
}
