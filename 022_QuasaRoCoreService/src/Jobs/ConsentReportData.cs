/*
 * Holds three int-to-int maps of media items grouped by consent problem: expired, disagreed and
 * never set; the report job reads only their counts.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.Service.Jobs
{
    public class ConsentReportData
    {
        public Dictionary<int, int> ItemsWithExpiredConsent { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> ItemsWithDisagreedConsent { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> ItemsWithNoSetConsent { get; set; } = new Dictionary<int, int>();
    }
}
