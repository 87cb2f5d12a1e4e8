/*
 * Extension methods that turn XMP nodes into text and RawMetadata records. FormatValue flattens
 * rdf containers and stEvt structures recursively into one string. The single-node CreateMetadata
 * wraps that string in a record, typed for known quasaroCore fields. The list overload walks
 * containers and li items and merges quasaro Name/Type/Value children into one record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers.Data;

namespace QuasaRo.Core.Lib.Xml {
	public static class XmpUtil {
		/// <summary>
		/// Reads the type from the "type" attribute on an QuasaRo-prefixed parent, defaulting to
		/// String. Without such a parent it returns the enum default. An unknown type name throws.
		/// </summary>
		public static MetadataTypes GetMetadataType(this XmlNode node) {
			var parent = node.ParentNode;
			// The prefix comparison is ordinal and case-sensitive.
			if (parent == null || !parent.Prefix.Equals(XmpDocument.QuasaRoPrefix)) {
				return default;
			}
			return (MetadataTypes)Enum.Parse(typeof(MetadataTypes), parent.Attributes?["type"]?.Value ?? nameof(MetadataTypes.String), true);
		}

		public static string GetName(this XmlNode node) {
			var parent = node.ParentNode;
			if (parent == null || !parent.Prefix.Equals(XmpDocument.QuasaRoPrefix)) {
				return "???";
			}
			// For an element parent, Value is null, so a parent without a name attribute yields
			// null rather than "???".
			return parent.Attributes?["name"]?.Value ?? parent.Value;
		}

		/// <summary>
		/// Example: an element holding an rdf:Bag of two rdf:li items "a" and "b" recurses into the
		/// Bag, whose li children are leaves merged as "a b"; the Bag then concatenates that single
		/// result, giving "a b".
		/// </summary>
		public static string FormatValue(this XmlNode node, XmlNamespaceManager mgr) {
			var children = node.SelectNodes("rdf:*", mgr);
			// stEvt children are tried only when there are no rdf children.
			if (children is not { Count: > 0 }) {
				children = node.SelectNodes("stEvt:*", mgr);
			}

			if (children is not { Count: > 0 }) {
				return node.FormatLocal(mgr);
			}

			// The merge rule comes from the first child's qualified name alone, and it is applied
			// to all children.
			var name = children[0].Name;
			var childResults = new List<string>();
			foreach (XmlNode child in children) {
				childResults.Add(child.FormatValue(mgr));
			}

			return MergeStrings(name, childResults);
		}

		public static string FormatLocal(this XmlNode node, XmlNamespaceManager mgr) {
			// Matches the literal prefix "stEvt", producing text such as "action = saved".
			if (node.Prefix == "stEvt") {
				return $"{node.LocalName} = {node.InnerText}";
			}
			return node.InnerText;
		}

		/// <summary>
		/// Aggregate without a seed throws on an empty sequence; FormatValue only calls this with
		/// at least one child.
		/// </summary>
		private static string MergeStrings(string elementName, IEnumerable<string> childResults) {
			switch (elementName) {
				case "rdf:li":
					return childResults.Aggregate((first, second) => first + " " + second);
				case "rdf:Bag":
				case "rdf:Seq":
				case "rdf:Alt":
					return childResults.Aggregate((first, second) => first + second);
				default:
					if (elementName.StartsWith("stEvt:")) {
						// stEvt fields are joined with commas, such as "action = saved,instanceID
						// = abc".
						return childResults.Aggregate((first, second) => first + "," + second);
					}
					return childResults.Aggregate((first, second) => first + second);
			}
		}

		/// <summary>
		/// Empty values produce no record. For the quasaroCore namespace, UploadDate is parsed
		/// as binary DateTime ticks and MediaItemId as an int; badly formed text throws
		/// FormatException.
		/// </summary>
		public static RawMetadata CreateMetadata(this XmlNode node, string ns, XmlNamespaceManager mgr, string resourceName = "") {
			object value = node.FormatValue(mgr);
			if (string.IsNullOrEmpty(value.ToString())) {
				return null;
			}

			var type = MetadataTypes.String;
			// ns is the document prefix passed by AddMetadata, so these types apply only when that
			// prefix is literally "quasaroCore".
			if (ns == "quasaroCore") {
				switch (node.LocalName) {
					case "UploadDate":
						type = MetadataTypes.DateTime;
						// The text is read with DateTime.FromBinary, so it must be the 64-bit
						// value produced by DateTime.ToBinary.
						value = DateTime.FromBinary(long.Parse(value.ToString()));
						break;
					case "MediaItemId":
						type = MetadataTypes.Integer;
						value = int.Parse(value.ToString());
						break;
					case "Filename":
					case "Vault":
					case "PublishingSource":
						type = MetadataTypes.String;
						break;
				}
			}

			// Name is resourceName as given, so callers supply the "prefix:Local" path.
			return new RawMetadata() {
				DefinitionType = MetadataDefinitionTypes.Custom,
				Description = ns ?? "",
				LanguageCode = "",
				Name = resourceName,
				Type = type,
				Value = value
			};
		}

        /// <summary>
        /// Walks rdf containers recursively. In the quasaro namespace, Name/Type/Value children
        /// are collected into one shared record, and Categories items are joined into it with ", ".
        /// </summary>
        public static IList<RawMetadata> CreateMetadata(this XmlNodeList nodes, string ns, XmlNamespaceManager mgr, string resourceName = "") {
			var metadata = new List<RawMetadata>();
			// Only the quasaro namespace gets a shared record; it lasts through the whole loop and
			// is added once at the end.
			RawMetadata rawMetadata = ns == "quasaro" ? new RawMetadata {
				DefinitionType = MetadataDefinitionTypes.Custom,
				Description = ns ?? "",
				LanguageCode = ""
			} : null;
			foreach (XmlNode node in nodes) {
				switch (node.Name) {
					case "rdf:Bag":
					case "rdf:Seq":
					case "rdf:Alt":
						// Container items are processed with the same resourceName, so container
						// levels do not extend the name.
						var bagItems = node.SelectNodes("rdf:li", mgr).CreateMetadata(ns, mgr, resourceName);
						if (bagItems.Count != 0) {
							metadata.AddRange(bagItems);
						}
						break;
					case "rdf:li":
						var children = node.SelectNodes("*", mgr);
						// An li with element children is a structure, so it is recursed into
						// instead of being read as text.
						if (children is { Count: > 0 }) {
							var childItems = children.CreateMetadata(ns, mgr, resourceName);
							if (childItems.Count != 0) {
								metadata.AddRange(childItems);
							}

							break;
						}
						// Categories items are folded into the shared record rather than producing
						// one record each.
						if (resourceName == "quasaro:Categories") {
							if (rawMetadata != null) {
								rawMetadata.Name = resourceName ?? "";
								rawMetadata.Type = MetadataTypes.String;
								// object + string treats null as empty, so a first item "Nature"
								// gives "Nature" and a second item "Travel" then gives "Nature,
								// Travel".
								if (rawMetadata.Value == null) {
									rawMetadata.Value = rawMetadata.Value + node.InnerText;
								} else {
									rawMetadata.Value = rawMetadata.Value + ", " + node.InnerText;
								}
							}
						} else {
							var metadataNode = node.CreateMetadata(ns, mgr, resourceName ?? "");
							if (metadataNode != null) {
								metadata.Add(metadataNode);
							}
						}
						break;
					default: {
						// For example, resourceName "quasaro:Custom" and Name text "Color" give
						// "quasaro:Custom_Color". Later Name, Type or Value siblings in the same
						// list overwrite earlier ones.
						if (rawMetadata != null && node.Name == "quasaro:Name") {
							rawMetadata.Name = resourceName + "_" + node.InnerText;
						} else if (rawMetadata != null && node.Name == "quasaro:Type") {
							// The parse is case-sensitive, and an unknown type name throws
							// ArgumentException.
							rawMetadata.Type = (MetadataTypes)Enum.Parse(typeof(MetadataTypes), node.InnerText);
						} else if (rawMetadata != null && node.Name == "quasaro:Value") {
							rawMetadata.Value = node.InnerText;
						} else {
							// Other elements extend the name path with "_LocalName".
							var defMetadata = node.CreateMetadata(ns, mgr, resourceName + "_" + node.LocalName);
							if (defMetadata != null) {
								metadata.Add(defMetadata);
							}
						}
						break;
					}
				}
			}

			// The shared record is kept only if a Name was set, so a Type or Value without a Name
			// produces nothing.
			if (!string.IsNullOrEmpty(rawMetadata?.Name)) {
				metadata.Add(rawMetadata);
			}

			return metadata;
        }
	}
}
