using QuasaRo.InRiverPlugin.Common.Models;
using QuasaRo.InRiverPlugin.Common.Validation;
using InRiverEventEnum = QuasaRo.Core.DataExchangePlugin.DataExchangeEventEnum;

namespace QuasaRo.Core.InRiverPlugin.Validation
{
    /// <summary>
    /// Maps events to triggers. Resource events map directly. Media events are gathered into one
    /// static entry until MediaItemStored decides the trigger.
    /// </summary>
    public class CacheEventValidator : ICacheEventValidator
    {
        /// <summary>
        /// Static, so the gathered state is shared across all validator instances and calls.
        /// </summary>
        private static CacheEventEntry _currEntry = null;
        public TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput = TriggerType.None)
        {
            var result = TriggerType.None;

            _currEntry = _currEntry ?? new CacheEventEntry();

            switch ((InRiverEventEnum)data.IvEventType)
            {
                case InRiverEventEnum.CreateResource:
                    result = TriggerType.Create;
                    break;
                case InRiverEventEnum.MediaItemDeleted:
                case InRiverEventEnum.DeleteResource:
                    result = TriggerType.Delete;
                    break;
                case InRiverEventEnum.UpdateResource:
                    result = TriggerType.Update;
                    break;
                case InRiverEventEnum.MediaItemCreated:
                    _currEntry.ItemCreated = true;
                    break;
                case InRiverEventEnum.MediaItemStored:
                    // Gives Create if a creation was seen, Update if only the version or metadata
                    // changed, and otherwise None. The entry is cleared in every case, so the next
                    // item starts fresh.
                    if (_currEntry.ItemCreated || _currEntry.MediaVersionUpdated || _currEntry.MetadataStored)
                    {
                        result = _currEntry.ItemCreated ? TriggerType.Create : TriggerType.Update;
                    }
                    _currEntry = null;
                    break;
                case InRiverEventEnum.MetadataStored:
                    _currEntry.MetadataStored = true;
                    break;

                case InRiverEventEnum.MediaVersionAltered:
                    _currEntry.MediaVersionUpdated = true;
                    break;
            }

            return result;
        }
    }

    /// <summary>
    /// Flags gathered for one media item between its events and its MediaItemStored event.
    /// </summary>
    public class CacheEventEntry
    {
        public bool ItemCreated { get; set; }

        public bool MetadataStored { get; set; }

        public bool MediaVersionUpdated { get; set; }
    }
}
