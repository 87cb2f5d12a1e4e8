/*
 * Result of an item listing or search: the hit count, the items with their id, metadata and
 * optional posters, and the facet and suggestion lists. Facet declares no members, so any content
 * inside a facet entry is dropped on deserialization and only the number of entries remains.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class ItemListDocument : DocumentBase
    {
        [DataMember(Name = "hits")]
        public int Hits;
        [DataMember(Name = "item")]
        public List<Item> Item;
        [DataMember(Name = "facet")]
        public List<Facet> Facet;
        [DataMember(Name = "suggestion")]
        public List<string> Suggestion;
    }

    [DataContract]
    public class Item : DocumentBase
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "metadata")]
        public MetaData MetaData;
        [DataMember(Name = "posters", IsRequired = false)]
        public Posters Posters;
    }

    [DataContract]
    public class Facet
    {
    }
}
