using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Properties;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Helpers for publishing source identifiers.
    /// </summary>
    public static class PublishingSourceUtil
    {
        /// <summary>
        /// These values are matched ignoring case in both IdentifierNeedsLicense and
        /// TranslatePublishIdentifier, so "quasaro_download" is treated the same as this constant.
        /// </summary>
        public const string MediaSharePublishIdentifier = "QuasaRo_MediaShare";
        public const string DownloadPublishIdentifier = "QuasaRo_Download";
        public const string PublishMediaPublishIdentifier = "QuasaRo_PublishMedia";
        public const string ConnectSharePointPublishIdentifier = "QuasaRo_Connect_SharePoint_App";
        public const string ConnectOfficePublishIdentifier = "QuasaRo_Connect_Office_App";
        public const string ConnectSiteVisionPublishIdentifier = "QuasaRo_Connect_SiteVision_App";

        /// <summary>
        /// Used only by TranslatePublishIdentifier to record exceptions it swallows.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PublishingSourceUtil));

        /// <summary>
        /// Tells if the identifier needs license.
        /// </summary>
        public static bool IdentifierNeedsLicense(string publishingSourceIdentifier)
        {
            // A null identifier passes every equality check below and then reaches Regex.IsMatch,
            // which throws ArgumentNullException for null input.
            if (string.Equals(publishingSourceIdentifier, MediaSharePublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, DownloadPublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, PublishMediaPublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, ConnectSharePointPublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, ConnectSiteVisionPublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, ConnectOfficePublishIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, @"localhost", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(publishingSourceIdentifier, @"127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Anchored only at the end and case-sensitive: "news-collection-12" is exempt, while
            // "news-collection-12a" and "news-Collection-12" need a license.
            if (Regex.IsMatch(publishingSourceIdentifier, @"-collection-\d+$"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Translates the publish identifier.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        public static string TranslatePublishIdentifier(string identifier)
        {
            try
            {
                // Null or whitespace input is returned unchanged rather than translated.
                if (string.IsNullOrWhiteSpace(identifier))
                {
                    return identifier;
                }

                // Unlike IdentifierNeedsLicense, these comparisons use the current culture, so
                // results can differ for culture-sensitive characters.
                if (string.Equals(identifier, MediaSharePublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.MediaSharePublishIdentifier;
                }

                if (string.Equals(identifier, DownloadPublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.DownloadPublishIdentifier;
                }

                if (string.Equals(identifier, ConnectOfficePublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.ConnectOfficePublishIdentifier;
                }

                if (string.Equals(identifier, ConnectSharePointPublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.ConnectSharePointPublishIdentifier;
                }

                if (string.Equals(identifier, PublishMediaPublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.PublishMediaPublishIdentifier;
                }

                if (string.Equals(identifier, ConnectSiteVisionPublishIdentifier, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Resources.ConnectSiteVisionPublishIdentifier;
                }

                // The lazy group needs at least one character before the suffix, so
                // "-collection-3" alone does not match and is returned as is;
                // "Sales-collection-42" captures "Sales" and becomes the gallery label followed by
                // 'Sales'.
                var match = Regex.Match(identifier, @"^(.+?)-collection-(\d+)$");
                if (match.Success)
                {
                    var collectionName = match.Groups[1].Value;

                    return $"{Resources.Mediagallery} '{collectionName}'";
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing resource, is logged and the method falls
                // through to return the untranslated identifier.
                Log.Error($"Failed to translate publish identifier '{identifier}'", ex);
            }

            return identifier;
        }

        /// <summary>
        /// Counts the no of identifiers that needs license.
        /// </summary>
        /// <param name="identifiers">The identifiers.</param>
        public static int CountNoOfIdentifiersThatNeedsLicense(IEnumerable<string> identifiers)
        {
            // Each element goes through IdentifierNeedsLicense, so a null element throws from its
            // regex check, and a null sequence throws from Count.
            return identifiers.Count(IdentifierNeedsLicense);
        }

        /// <summary>
        /// Makes an identifier more unified by lower casing, removing www and protocol
        /// </summary>
        public static string UnifyIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return null;
            }

            identifier = identifier.ToLowerInvariant().Trim();

            Uri uri;
            if (!Uri.TryCreate(identifier, UriKind.Absolute, out uri))
            {
                return identifier.StartsWith("www.") ? identifier.Substring(4) : identifier;
            }

            identifier = uri.Host;

            if (identifier.StartsWith("www."))
            {
                identifier = identifier.Substring(4);
            }

            return identifier;
        }
    }
}
