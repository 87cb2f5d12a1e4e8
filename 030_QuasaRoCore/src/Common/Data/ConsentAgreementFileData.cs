/*
 * Pairs a file's metadata with its content. Data is left out of JSON.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.Data
{
    public class ConsentAgreementFileData
    {
        public ConsentAgreementFile File { get; set; }

        [JsonIgnore]
        public byte[] Data { get; set; }
    }
}
