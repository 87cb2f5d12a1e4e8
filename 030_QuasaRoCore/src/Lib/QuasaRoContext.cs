/*
 * Per-request settings object; ApiVersion starts as V1 on each new instance.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Lib
{
    public class QuasaRoContext
    {
        public ApiVersion ApiVersion { get; set; } = ApiVersion.V1;
    }
}
