using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace QuasaRo.Common.Lib.IO
{
    /// <summary>
    /// An <see cref="IFolder"/> over the embedded resources of an assembly whose manifest names
    /// start with a prefix, e.g. "QuasaRo.Core.DataAccess.script". A sub folder adds ".name" to
    /// the prefix. Files are listed in name order.
    /// </summary>
    public class ResourceFolder : IFolder
    {
        private readonly Assembly _assembly;
        private readonly string _prefix;

        public ResourceFolder(Assembly assembly, string prefix)
        {
            _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
            _prefix = prefix.TrimEnd('.') + ".";
        }

        /// <summary>
        /// True when any resource lies in this folder or below it.
        /// </summary>
        public bool Exists => _assembly.GetManifestResourceNames().Any(n => n.StartsWith(_prefix, StringComparison.Ordinal));

        /// <summary>
        /// The resources directly in this folder whose names match the pattern ('*' and '?'
        /// wildcards, case-insensitive). A resource whose remaining name holds further dots
        /// before its extension is counted as lying in a sub folder.
        /// </summary>
        public IList<IFolderItem> GetFiles(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            return _assembly.GetManifestResourceNames()
                            .Where(n => n.StartsWith(_prefix, StringComparison.Ordinal))
                            .Select(n => new { Resource = n, Name = n.Substring(_prefix.Length) })
                            .Where(x => x.Name.IndexOf('.') == x.Name.LastIndexOf('.') && regex.IsMatch(x.Name))
                            .OrderBy(x => x.Name, StringComparer.Ordinal)
                            .Select(x => (IFolderItem)new ResourceFolderItem(_assembly, x.Resource, x.Name))
                            .ToList();
        }

        public IFolder GetSubFolder(string name)
        {
            return new ResourceFolder(_assembly, _prefix + name);
        }

        private class ResourceFolderItem : IFolderItem
        {
            private readonly Assembly _assembly;
            private readonly string _resourceName;

            public ResourceFolderItem(Assembly assembly, string resourceName, string name)
            {
                _assembly = assembly;
                _resourceName = resourceName;
                Name = name;
            }

            public string Name { get; }

            public string ReadText()
            {
                using (var stream = _assembly.GetManifestResourceStream(_resourceName))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
