/*
 * Turns a stream of validation data into trigger types, remembering across calls what happened to
 * the current media item. Resource events map straight to Create, Delete or Update, and a deleted
 * media item maps to Delete. Created, metadata and version events only set flags in a
 * CacheEventEntry. The next MediaItemStored reads those flags and returns Create if a creation was
 * seen, Update if only metadata or the version changed, and zero otherwise, then clears the entry.
 * Because this state lives in the instance, events for one item must reach the same validator in
 * order.
 */
using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.DataExchange.Common.Validation;
using ValidationData = QuasaRo.InRiverPlugin.Common.Validation.ValidationData;
using System.Diagnostics.CodeAnalysis;

namespace QuasaRo.Core.DataExchangePlugin.Validation
{
    public class SpecificMetadataValidator : CacheEventValidator
    {
        private CacheEventEntry _currEntry;

        public override TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput)
        {
            TriggerType result = 0;
            _currEntry = _currEntry ?? new CacheEventEntry();
            switch ((DataExchangeEventEnum)data.IvEventType)
            {
                case DataExchangeEventEnum.CreateResource:
                    result = TriggerType.Create;
                    break;
                case DataExchangeEventEnum.MediaItemDeleted:
                case DataExchangeEventEnum.DeleteResource:
                    result = TriggerType.Delete;
                    break;
                case DataExchangeEventEnum.UpdateResource:
                    result = TriggerType.Update;
                    break;
                case DataExchangeEventEnum.MediaItemCreated:
                    _currEntry.ItemCreated = true;
                    break;
                case DataExchangeEventEnum.MediaItemStored:
                    if (_currEntry.ItemCreated || _currEntry.MediaVersionUpdated || _currEntry.MetadataStored)
                    {
                        result = _currEntry.ItemCreated ? TriggerType.Create : TriggerType.Update;
                    }
                    // Clearing here makes the next call start a fresh entry: MetadataStored then
                    // MediaItemStored gives Update, while MediaItemStored alone gives zero.
                    _currEntry = null;
                    break;
                case DataExchangeEventEnum.MetadataStored:
                    _currEntry.MetadataStored = true;
                    break;
                case DataExchangeEventEnum.MediaVersionAltered:
                    _currEntry.MediaVersionUpdated = true;
                    break;
            }

            return result;
        }
    }

    public class CacheEventEntry
    {
        public bool ItemCreated { get; set; }
        public bool MetadataStored { get; set; }
        public bool MediaVersionUpdated { get; set; }
    }
}
