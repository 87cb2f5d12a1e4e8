/*
 * Collects XMP metadata from an XML document as RawMetadata records for a chosen set of namespace
 * URIs. The constructor registers the rdf and stEvt prefixes plus the xmlns declarations found on
 * rdf:Description elements, so that later XPath queries can resolve prefixes. Namespace URIs to
 * read come from configuration and from IncludeNamespace. AnalyzeMetadata maps each URI to its
 * prefix, selects the Description children in that prefix, and hands them to the XmpUtil
 * CreateMetadata extensions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Lib.Xml {
	public class XmpAnalyzeHelper {
		private readonly XmlNamespaceManager _xmlNsManager;
		private readonly XmlDocument _xmlDoc;
		private readonly Dictionary<string, XmlNodeList> _xmpNodes = new Dictionary<string, XmlNodeList>();
		/// <summary>
		/// Holds namespace URIs, not prefixes, compared case-insensitively; they are turned into
		/// prefixes only in AnalyzeMetadata.
		/// </summary>
		private readonly UniqueList<string> _namespacesToParse = new UniqueList<string>(StringComparer.InvariantCultureIgnoreCase, true, 8);

		public XmpAnalyzeHelper(XmlDocument xmlDoc, bool readFromConfiguration = true) {
			_xmlDoc = xmlDoc ?? throw new ArgumentNullException(nameof(xmlDoc));
			_xmlNsManager = new XmlNamespaceManager(xmlDoc.NameTable);
			if (readFromConfiguration) {
				foreach (NameValueConfigurationElement ns in CoreConfigurationSection.Instance.Metadata.XmpNamespace.XmlNamespaces) {
					IncludeNamespace(ns.Name);
				}
			}

			// These prefixes are registered before the query below, which needs the rdf prefix to
			// resolve.
			_xmlNsManager.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
			_xmlNsManager.AddNamespace("stEvt", "http://ns.adobe.com/xap/1.0/sType/ResourceEvent#");

			var nodes = xmlDoc.SelectNodes("//rdf:Description", _xmlNsManager);
			if (nodes == null) {
				return;
			}

			foreach (XmlNode node in nodes) {
				if (node.Attributes != null)
					foreach (XmlAttribute attr in node.Attributes) {
						// An xmlns:foo declaration on a Description becomes prefix foo in the
						// manager, which lets AnalyzeMetadata map a configured URI back to a
						// prefix. Declarations on other elements are not collected.
						if (attr.Prefix.Equals("xmlns", StringComparison.InvariantCultureIgnoreCase)) {
							_xmlNsManager.AddNamespace(attr.LocalName, attr.Value);
						}
					}
			}
		}

		public List<string> GetActiveNamespaces() {
			return _namespacesToParse.ToList();
		}

        /// <summary>
        /// Call this once per instance: _xmpNodes keeps its entries, so a repeated call passes an
        /// existing prefix to Dictionary.Add, which throws ArgumentException.
        /// </summary>
        public List<RawMetadata> AnalyzeMetadata() {
			foreach (string ns in _namespacesToParse) {
				var prefix = _xmlNsManager.LookupPrefix(ns);
				// URIs with no prefix declared in the document are skipped.
				if (prefix != null) {
					var nodeList = _xmlDoc.SelectNodes($"//rdf:Description/{prefix}:*", _xmlNsManager);
					if (nodeList != null && nodeList.Count > 0) {
						_xmpNodes.Add(prefix, nodeList);
					}
				}
			}

			var metadata = new List<RawMetadata>();
			foreach (var kvp in _xmpNodes) {
				metadata.AddRange(AddMetadata(kvp.Key, kvp.Value));
			}

			return metadata;
		}

        /// <summary>
        /// Elements holding rdf containers go through the list overload; plain elements become one
        /// record each, named "prefix:LocalName".
        /// </summary>
        private IEnumerable<RawMetadata> AddMetadata(string ns, XmlNodeList nodes, string resourceName = "") {
			var metadata = new List<RawMetadata>();
			foreach (XmlNode child in nodes) {
				var rdfChildren = child.SelectNodes("rdf:*", _xmlNsManager);
				if (rdfChildren is { Count: > 0 }) {
					var addMetadata = rdfChildren.CreateMetadata(ns, _xmlNsManager, $"{ns}:{child.LocalName}");
					if (addMetadata.Count > 0) {
						metadata.AddRange(addMetadata);
					}
				} else {
					var m = child.CreateMetadata(ns, _xmlNsManager, $"{ns}:{child.LocalName}");
					if (m != null) {
						metadata.Add(m);
					}
				}
			}

			return metadata;
		}

		/// <summary>
		/// Takes a namespace URI, and only affects AnalyzeMetadata calls made afterwards.
		/// </summary>
		public void IncludeNamespace(string ns) {
			_namespacesToParse.Add(ns);
		}
	}
}
