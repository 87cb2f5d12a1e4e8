using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Holds the extensions onto the <see cref="CloudBlobContainer"/>
    /// </summary>
    public static class AzureStorageSasExtensions
    {
        /// <summary>
        /// Lifetime used whenever a caller passes no expiry. A signature created now stays valid
        /// for five minutes.
        /// </summary>
        private static double DefaultSasMinutes = 5;

        /// <summary>
        /// Apply the <see cref="SharedAccessSignature"/> onto the <paramref name="uri"/>. This removes any existing
        /// SAS from the <paramref name="uri"/>.
        /// </summary>
        /// <param name="uri">The <see cref="Uri"/> to apply the SAS to.</param>
        /// <param name="sharedAccessSignature">The SAS to be applied.</param>
        /// <returns>The new <see cref="Uri"/> with the SAS applied.</returns>
        public static Uri ApplySas(this Uri uri, SharedAccessSignature sharedAccessSignature)
        {
            // The string overload does the work, including replacing any SAS parameters already in
            // the query.
            return ApplySas(uri, sharedAccessSignature.ToString());
        }

        /// <summary>
        /// Get a SAS for a <paramref name="cloudBlobContainer" />
        /// </summary>
        /// <param name="cloudBlobContainer">The container to get the SAS for.</param>
        /// <param name="sharedAccessBlobPermissions">The permissions for the SAS.</param>
        /// <param name="timeUntilExpiry">The time until expiry. Tip: Make this short (minutes)!</param>
        /// <returns>The <see cref="SharedAccessSignature" /></returns>
        public static SharedAccessSignature GetSharedAccessSignature(
            this CloudBlobContainer cloudBlobContainer,
            SharedAccessBlobPermissions sharedAccessBlobPermissions,
            TimeSpan? timeUntilExpiry = null)
        {
            var policy = CreateSharedAccessBlobPolicy(sharedAccessBlobPermissions, timeUntilExpiry ?? TimeSpan.FromMinutes(DefaultSasMinutes));

            // A container signature grants these permissions on every blob in the container, not
            // on only one.
            return new SharedAccessSignature(cloudBlobContainer.GetSharedAccessSignature(policy));
        }

        /// <summary>
        /// Gets a SAS for the <paramref name="cloudBlobContainer" /> and applies it to the <paramref name="blobUri" />
        /// </summary>
        /// <param name="cloudBlobContainer">The container to get the SAS for.</param>
        /// <param name="blobUri">The blob to get the SAS with.</param>
        /// <param name="sharedAccessBlobPermissions">The permissions for the SAS.</param>
        /// <param name="timeUntilExpiry">The time until expiry. Tip: Make this short (minutes)!</param>
        /// <returns>The <see cref="Uri" /> of the <see cref="blobUri" /> with a SAS for the <paramref name="cloudBlobContainer" /> applied.</returns>
        public static Uri GetSharedAccessSignatureUri(
            this CloudBlobContainer cloudBlobContainer,
            Uri blobUri,
            SharedAccessBlobPermissions sharedAccessBlobPermissions,
            TimeSpan? timeUntilExpiry = null)
        {
            // Signed for the container rather than the blob, so it validates only for a blobUri
            // inside this container.
            var sharedAccessSignature = cloudBlobContainer.GetSharedAccessSignature(sharedAccessBlobPermissions, timeUntilExpiry ?? TimeSpan.FromMinutes(DefaultSasMinutes));

            return ApplySas(blobUri, sharedAccessSignature);
        }

        /// <summary>
        /// Creates a SAS for the <paramref name="cloudBlockBlob" /> and applies it to the <param name="cloudBlockBlob">.
        /// </summary>
        /// <param name="cloudBlockBlob">The blob to get the SAS for.</param>
        /// <param name="sharedAccessBlobPermissions">The permissions for the SAS.</param>
        /// <param name="timeUntilExpiry">The time until expiry. Tip: Make this short (minutes)!</param>
        /// <param name="sharedAccessBlobHeaders">The headers to put into the URI.</param>
        public static Uri GetSharedAccessSignatureUri(
            this CloudBlockBlob cloudBlockBlob,
            SharedAccessBlobPermissions sharedAccessBlobPermissions,
            TimeSpan? timeUntilExpiry = null,
            SharedAccessBlobHeaders sharedAccessBlobHeaders = null)
        {
            var policy = CreateSharedAccessBlobPolicy(sharedAccessBlobPermissions, timeUntilExpiry ?? TimeSpan.FromMinutes(DefaultSasMinutes));
            // Headers, when given, are signed into the query, and the service sends them back when
            // the link is read.
            var signature = cloudBlockBlob.GetSharedAccessSignature(policy, sharedAccessBlobHeaders);

            return ApplySas(cloudBlockBlob.Uri, signature);
        }

        /// <summary>
        /// Parse a query string
        /// </summary>
        /// <param name="queryString">Query String</param>
        /// <returns>
        /// <see cref="Dictionary{TKey,TValue}" />
        /// </returns>
        public static Dictionary<string, string> ParseQueryString(this string queryString)
        {
            // A leading '?' is dropped. Every segment must contain '='. A segment without one,
            // including an empty string, throws IndexOutOfRangeException. Values stay
            // percent-encoded, so joining them again keeps the encoding.
            var queryStringKeyValuePairs =
                (queryString ?? string.Empty).TrimStart('?').Split('&').Select
                (s => new KeyValuePair<string, string>(s.Split('=')[0], s.Split('=')[1]));

            // A key that appears twice throws ArgumentException.
            return queryStringKeyValuePairs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        private static SharedAccessBlobPolicy CreateSharedAccessBlobPolicy(
            SharedAccessBlobPermissions sharedAccessBlobPermissions,
            TimeSpan? timeUntilExpiry)
        {
            timeUntilExpiry = timeUntilExpiry ?? TimeSpan.FromMinutes(DefaultSasMinutes);

            // No start time is set, so the signature is valid at once. With the default, it
            // expires five minutes after UtcNow.
            return new SharedAccessBlobPolicy { SharedAccessExpiryTime = DateTime.UtcNow.Add(timeUntilExpiry.Value), Permissions = sharedAccessBlobPermissions, };
        }

        private static Uri ApplySas(Uri uri, string sharedAccessSignature)
        {
            // Well..we only need to do more work if the uri contains an existing SAS.
            if (string.IsNullOrEmpty(uri.Query))
            {
                // Plain concatenation relies on the signature string starting with '?'.
                return new Uri(uri.AbsoluteUri + sharedAccessSignature);
            }

            // Parameters other than the SAS keys are kept.
            var queryStringData = uri.Query.ParseQueryString();

            // Ditch that old SAS
            SasKeys.All.ForEach(sasKey => queryStringData.Remove(sasKey));

            // Create the new SAS keys and values
            sharedAccessSignature.ParseQueryString().ForEach(kvp => queryStringData.Add(kvp.Key, kvp.Value));

            var newQueryString = new StringBuilder();
            // Join yields one string. ForEach then walks it char by char, so the builder ends up
            // holding the same text.
            string.Join("&", queryStringData.Select(kvp => $"{kvp.Key}={kvp.Value}"))
                .ForEach(kvp => newQueryString.Append(kvp));

            // Everything from the first '?' on is dropped. UriBuilder adds the '?' itself when
            // Query is set.
            var uriBuilder = new UriBuilder(uri.AbsoluteUri.Split('?').First()) { Query = newQueryString.ToString() };

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Runs eagerly. It is also used on a string here, where it visits each char.
        /// </summary>
        private static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var t in enumerable)
            {
                action(t);
            }
        }
    }
}
