/*
 * Parses a required comma-separated attribute into a trimmed, read-only list and removes it from
 * config. It throws ConfigurationErrorsException when the attribute is missing or has no entries,
 * and in that case leaves config unchanged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace QuasaRo.Web.Security
{
    internal static class NameValueCollectionExtensions
    {
        internal static ReadOnlyCollection<string> ConsumeRequiredCsvValue(this NameValueCollection config, string name)
        {
            var attr = config[name];
            if (attr == null)
                throw new ConfigurationErrorsException("Missing " + name + " attribute");

            // Empty entries are dropped before trimming, so "a,,b" gives [a, b] but "a, ,b" gives
            // [a, "", b].
            IList<string> list = attr.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries ).Select( s => s.Trim()).ToList();

            if (list.Count == 0)
                throw new ConfigurationErrorsException("The " + name + " attribute cannot be empty.");

            config.Remove( name );

            return new ReadOnlyCollection<string>(list);
        }
    }
}
