/*
 * Maps the root svg element's width, height, viewBox and version attributes to strings for
 * XmlSerializer. Child elements are ignored, and the root must be an svg element in the SVG
 * namespace or deserialization throws.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuasaRo.Core.SvgPlugin.Data
{
    [Serializable]
    [XmlRoot(ElementName = "svg", Namespace = "http://www.w3.org/2000/svg", DataType = "string")]
    public class SvgData
    {
        /// <summary>
        /// Values keep their unit text, such as "10cm"; SvgAnalyser.ConvertToPx turns them into
        /// pixels.
        /// </summary>
        [DataMember]
        [XmlAttribute(AttributeName = "width")]
        public string Width { get; set; }
        [DataMember]
        [XmlAttribute(AttributeName = "height")]
        public string Height { get; set; }
        [DataMember]
        [XmlAttribute(AttributeName = "viewBox")]
        public string ViewBox { get; set; }
        [DataMember]
        [XmlAttribute(AttributeName = "version")]
        public string SvgVersion { get; set; }
    }
}
