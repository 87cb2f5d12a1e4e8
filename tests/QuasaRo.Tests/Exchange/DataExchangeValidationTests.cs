using QuasaRo.Core.DataExchangePlugin;
using QuasaRo.Core.DataExchangePlugin.Validation;
using QuasaRo.DataExchange.Common.Configuration;
using Xunit;

namespace QuasaRo.Tests.Exchange
{
    public class DataExchangeValidationTests
    {
        private static TriggerType Send(SpecificMetadataValidator validator, DataExchangeEventEnum evt, int? mediaItemId = 7)
        {
            var data = new DispatchDataExchangeArgument(evt, mediaItemId).ToValidationData();
            return validator.Validate(data, new long[0], TriggerType.None);
        }

        [Fact]
        public void StoreClosesTheGroupOfCacheEvents()
        {
            var validator = new SpecificMetadataValidator();

            Assert.Equal(TriggerType.None, Send(validator, DataExchangeEventEnum.MediaItemCreated));
            Assert.Equal(TriggerType.Create, Send(validator, DataExchangeEventEnum.MediaItemStored));

            // the group was cleared: a store alone triggers nothing, a metadata change before it is an update
            Assert.Equal(TriggerType.None, Send(validator, DataExchangeEventEnum.MediaItemStored));
            Assert.Equal(TriggerType.None, Send(validator, DataExchangeEventEnum.MetadataStored, null));
            Assert.Equal(TriggerType.Update, Send(validator, DataExchangeEventEnum.MediaItemStored));
        }

        [Fact]
        public void DeletionIsTriggeredAtOnce()
        {
            Assert.Equal(TriggerType.Delete, Send(new SpecificMetadataValidator(), DataExchangeEventEnum.MediaItemDeleted, null));
        }
    }
}
