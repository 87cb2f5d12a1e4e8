using System;
using Newtonsoft.Json.Linq;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// An operation waiting in the queue, with its JSON argument.
    /// </summary>
    [Serializable]
    public class QueuedOperation : IItem<int>
    {
        public int Id { get; set; }

        public QueuedOperations Operation { get; set; }

        public int Priority { get; set; }

        public DateTime? Started { get; set; }

        public JObject Argument { get; set; }
    }
}
