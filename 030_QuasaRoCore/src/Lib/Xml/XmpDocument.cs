using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers.Data;

namespace QuasaRo.Core.Lib.Xml {
	/// <summary>
	/// An XMP packet as XML. The exported QuasaRo data goes into its own rdf:Description: the
	/// quasaroCore properties (MediaItemId, Vault, UploadDate as DateTime binary ticks, Filename),
	/// the metadata as an rdf:Bag of Name/Type/Value resources and the categories as an rdf:Bag;
	/// this is the form XmpUtil reads back.
	/// </summary>
	public class XmpDocument : XmlDocument {
		public const string QuasaRoPrefix = "quasaro";
		public const string QuasaRoCorePrefix = "quasaroCore";

		private const string RdfPrefix = "rdf";

		private static string RdfNs => XmpNsMap.Uri[PseudoPrefix.rdf];
		private static string QuasaRoNs => XmpNsMap.Uri[PseudoPrefix.quasaro];
		private static string QuasaRoCoreNs => XmpNsMap.Uri[PseudoPrefix.quasaroCore];

		/// <summary>
		/// Reads the packet from the start of a seekable stream, or from its current position
		/// otherwise.
		/// </summary>
		public static XmpDocument FromXmpStream(Stream stream) {
			if (stream == null) {
				throw new ArgumentNullException(nameof(stream));
			}
			if (stream.CanSeek) {
				stream.Position = 0;
			}
			var doc = new XmpDocument();
			doc.Load(stream);
			return doc;
		}

		public static XmpDocument FromXmpBytes(byte[] xmp) {
			if (xmp == null) {
				throw new ArgumentNullException(nameof(xmp));
			}
			using (var ms = new MemoryStream(xmp)) {
				return FromXmpStream(ms);
			}
		}

		/// <summary>
		/// An x:xmpmeta packet with an empty rdf:RDF.
		/// </summary>
		public static XmpDocument CreateEmpty() {
			var doc = new XmpDocument();
			var meta = doc.CreateElement("x", "xmpmeta", XmpNsMap.Uri[PseudoPrefix.x]);
			doc.AppendChild(meta);
			meta.AppendChild(doc.CreateElement(RdfPrefix, "RDF", RdfNs));
			return doc;
		}

		/// <summary>
		/// Replaces the QuasaRo data of the packet with the export data.
		/// </summary>
		public void AppendXmpData(ExportMetadataInfo exportMetadataInfo) {
			if (exportMetadataInfo == null) {
				throw new ArgumentNullException(nameof(exportMetadataInfo));
			}

			var rdf = GetElementsByTagName("RDF", RdfNs).OfType<XmlElement>().FirstOrDefault();
			if (rdf == null) {
				rdf = CreateElement(RdfPrefix, "RDF", RdfNs);
				(DocumentElement ?? (XmlNode)this).AppendChild(rdf);
			}

			RemoveQuasaRoData(rdf);

			var description = CreateElement(RdfPrefix, "Description", RdfNs);
			description.SetAttribute("about", RdfNs, "");
			// Declared on the description itself, where readers look for the prefixes.
			description.SetAttribute("xmlns:" + QuasaRoPrefix, QuasaRoNs);
			description.SetAttribute("xmlns:" + QuasaRoCorePrefix, QuasaRoCoreNs);
			rdf.AppendChild(description);

			AppendText(description, QuasaRoCorePrefix, QuasaRoCoreNs, "MediaItemId", exportMetadataInfo.MediaItemId.ToString(CultureInfo.InvariantCulture));
			AppendText(description, QuasaRoCorePrefix, QuasaRoCoreNs, "Vault", exportMetadataInfo.VaultName);
			AppendText(description, QuasaRoCorePrefix, QuasaRoCoreNs, "UploadDate", exportMetadataInfo.DateAdded.ToString(CultureInfo.InvariantCulture));
			AppendText(description, QuasaRoCorePrefix, QuasaRoCoreNs, "Filename", exportMetadataInfo.Name);

			var metadata = exportMetadataInfo.Metadata?.Where(m => m != null && !m.IsNull).ToList();
			if (metadata?.Count > 0) {
				var bag = AppendBag(description, "Metadata");
				foreach (var item in metadata) {
					var li = CreateElement(RdfPrefix, "li", RdfNs);
					li.SetAttribute("parseType", RdfNs, "Resource");
					bag.AppendChild(li);
					AppendText(li, QuasaRoPrefix, QuasaRoNs, "Name", item.Name ?? item.SymbolKey ?? item.MetadataDefinitionId.ToString(CultureInfo.InvariantCulture));
					AppendText(li, QuasaRoPrefix, QuasaRoNs, "Type", item.MetadataType.ToString());
					AppendText(li, QuasaRoPrefix, QuasaRoNs, "Value", Convert.ToString(item.Value, CultureInfo.InvariantCulture));
				}
			}

			var categories = exportMetadataInfo.Categories?.Where(c => !string.IsNullOrEmpty(c)).ToList();
			if (categories?.Count > 0) {
				var bag = AppendBag(description, "Categories");
				foreach (var category in categories) {
					var li = CreateElement(RdfPrefix, "li", RdfNs);
					li.InnerText = category;
					bag.AppendChild(li);
				}
			}
		}

		/// <summary>
		/// The packet as UTF-8 without byte order mark and XML declaration.
		/// </summary>
		public byte[] ToBytes() {
			using (var ms = new MemoryStream()) {
				var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
				using (var writer = XmlWriter.Create(ms, settings)) {
					Save(writer);
				}
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The metadata of the configured XMP namespaces and of the QuasaRo namespaces.
		/// </summary>
		public List<RawMetadata> GetRawMetadataFromXmp() {
			var helper = new XmpAnalyzeHelper(this);
			helper.IncludeNamespace(QuasaRoNs);
			helper.IncludeNamespace(QuasaRoCoreNs);
			return helper.AnalyzeMetadata();
		}

		private XmlElement AppendBag(XmlElement description, string name) {
			var property = CreateElement(QuasaRoPrefix, name, QuasaRoNs);
			description.AppendChild(property);
			var bag = CreateElement(RdfPrefix, "Bag", RdfNs);
			property.AppendChild(bag);
			return bag;
		}

		private void AppendText(XmlElement parent, string prefix, string ns, string name, string value) {
			if (string.IsNullOrEmpty(value)) {
				return;
			}
			var element = CreateElement(prefix, name, ns);
			element.InnerText = value;
			parent.AppendChild(element);
		}

		private static void RemoveQuasaRoData(XmlElement rdf) {
			foreach (var description in rdf.ChildNodes.OfType<XmlElement>().ToList()) {
				foreach (var property in description.ChildNodes.OfType<XmlElement>()
					         .Where(e => e.NamespaceURI == QuasaRoNs || e.NamespaceURI == QuasaRoCoreNs).ToList()) {
					description.RemoveChild(property);
				}
				if (!description.HasChildNodes && (description.HasAttribute("xmlns:" + QuasaRoPrefix) || description.HasAttribute("xmlns:" + QuasaRoCorePrefix))) {
					rdf.RemoveChild(description);
				}
			}
		}
	}
}
