/*
 * A list of restrictions that can be serialized to XML even though it holds several subclasses. A
 * shared set of overrides maps each restriction type to its own element name on InnerList.
 * LicenseData and LicenseFile build their serializers with these same overrides, so restrictions
 * nested in licenses round-trip as their concrete types.
 */
#region Using directives

using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using QuasaRo.Core.License.Valnomex.RestrictionTypes;

#endregion

namespace QuasaRo.Core.License.Valnomex {
    public class RestrictionList {
        private static XmlAttributeOverrides _xmlAttributeOverrides;
        private static XmlSerializer _serializer;

        private List<Restriction> _innerList;

        /// <summary>
        /// Built on first use and then shared. Adding a new restriction type needs a matching
        /// element mapping here, or that type cannot be serialized or read back.
        /// </summary>
        internal static XmlAttributeOverrides XmlAttributeOverrides {
            get {
                if (_xmlAttributeOverrides == null) {
                    var xmlAttributes = new XmlAttributes();
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("IPAddressRestriction", typeof(IPAddressRestriction)));
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("MACRestriction", typeof(MACRestriction)));
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("ValidToRestriction", typeof(ValidToRestriction)));
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("DomainRestriction", typeof(DomainRestriction)));
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("DeveloperRestriction", typeof(DeveloperRestriction)));
                    xmlAttributes.XmlElements.Add(new XmlElementAttribute("DemoRestriction", typeof(DemoRestriction)));

                    _xmlAttributeOverrides = new XmlAttributeOverrides();
                    // The mapping is attached to the InnerList member, which is the only part of
                    // this class XmlSerializer writes.
                    _xmlAttributeOverrides.Add(typeof(RestrictionList), "InnerList", xmlAttributes);
                }
                return _xmlAttributeOverrides;
            }
        }

        private static XmlSerializer Serializer {
            get {
                if (_serializer == null) {
                    // Cached because it is used for both SaveXml and LoadXml.
                    _serializer = new XmlSerializer(typeof(RestrictionList), XmlAttributeOverrides);
                }

                return _serializer;
            }
        }

        [XmlIgnore]
        public Restriction this[int i] {
            get => InnerList[i];
            set => InnerList[i] = value;
        }

        [XmlIgnore]
        public int Count => InnerList.Count;

        /// <summary>
        /// Created on first access, so an empty list never makes callers check for null.
        /// XmlSerializer fills this same instance when it reads XML.
        /// </summary>
        public List<Restriction> InnerList => _innerList ?? (_innerList = new List<Restriction>());

        public void Add(Restriction restriction) {
            InnerList.Add(restriction);
        }

        public void Remove(Restriction restriction) {
            InnerList.Remove(restriction);
        }

        public void Insert(int index, Restriction restriction) {
            InnerList.Insert(index, restriction);
        }

        public string SaveXml() {
            var stringWriter = new StringWriter();
            using (var xmlWriter = new XmlTextWriter(stringWriter)) {
                Serializer.Serialize(xmlWriter, this);
                // The writer is flushed before reading the buffer so no buffered output is lost.
                xmlWriter.Flush();
                return stringWriter.ToString();
            }
        }

        public static RestrictionList LoadXml(string xml) {
            using (XmlReader xmlReader = new XmlTextReader(new StringReader(xml))) {
                // The "as" cast yields null instead of throwing if the root deserializes to
                // another type.
                return Serializer.Deserialize(xmlReader) as RestrictionList;
            }
        }

        public void Clear() {
            InnerList.Clear();
        }
    }
}
