/*
 * Holds one process-wide namespace manager and a fixed table of namespace URIs keyed by
 * PseudoPrefix. EnsurePrefix returns the prefix the manager uses for a URI, and registers the enum
 * name as the prefix when none exists. SetXmlNsManager must be called first; until then
 * EnsurePrefix returns null.
 */
using System.Collections.Generic;
using System.Xml;

namespace QuasaRo.Core.Lib.Xml {
	public static class XmpNsMap {
		private static XmlNamespaceManager _manager;

		public static void SetXmlNsManager(XmlNamespaceManager manager) {
			_manager = manager;
		}

		public static string EnsurePrefix(PseudoPrefix pseudoPrefix) {
			if (_manager == null) {
				return null;
			}

			// The Uri indexer throws KeyNotFoundException for a PseudoPrefix with no entry.
			var prefix = _manager.LookupPrefix(Uri[pseudoPrefix]);
			if (string.IsNullOrEmpty(prefix)) {
				// When the URI has no prefix, the enum name is registered (PseudoPrefix.xmp
				// becomes "xmp") and the lookup is repeated to return it.
				_manager.AddNamespace(pseudoPrefix.ToString(), Uri[pseudoPrefix]);
				prefix = _manager.LookupPrefix(Uri[pseudoPrefix]);
			}

			return prefix;
		}

		public static Dictionary<PseudoPrefix, string> Uri = new Dictionary<PseudoPrefix, string> {
			{ PseudoPrefix.quasaro, "http://quasaro.se/xmp/1.0/" },
			{ PseudoPrefix.quasaroCore, "http://quasaro.se/xmp/1.0/core/" },
			{ PseudoPrefix.rdf, "http://www.w3.org/1999/02/22-rdf-syntax-ns#" },
			{ PseudoPrefix.xmp, "http://ns.adobe.com/xap/1.0/" },
			{ PseudoPrefix.stEvt, "http://ns.adobe.com/xap/1.0/sType/ResourceEvent#" },
			{ PseudoPrefix.x, "adobe:ns:meta/" }
		};
	}
}
