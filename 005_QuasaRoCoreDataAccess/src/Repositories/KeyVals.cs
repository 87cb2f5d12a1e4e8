/*
 * Small data holders that pair an int Key, which IKeyedValue requires, with a payload: a plain int
 * value, a user and agreement id pair, a category id and name, or search metadata and conversion
 * records.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class KeyValue : IKeyedValue
    {
        public int Key { get; set; }


        public int Value { get; set; }
    }



    /// <summary>
    /// Adds only Key; every other member comes from the inherited IndexableMetadata.
    /// </summary>
    internal class KeyedIndexableMetadata : QuasaRo.Core.Common.Search.IndexableMetadata, IKeyedValue
    {
        public int Key { get; set; }
    }



    internal class KeyedIndexableConsentUserAgreementKey : IKeyedValue
    {
        public int Key { get; set; }


        public int ConsentUserId { get; set; }


        public int ConsentAgreementId { get; set; }
    }
    internal class KeyedIndexableCategory : IKeyedValue
    {
        public int Key { get; set; }


        public int CategoryId { get; set; }


        public string Name { get; set; }
    }


    /// <summary>
    /// Like KeyedIndexableMetadata, this adds only Key to an inherited search record.
    /// </summary>
    internal class KeyedIndexableConversion : QuasaRo.Core.Common.Search.IndexableConversion, IKeyedValue
    {
        public int Key { get; set; }
    }
}
