/*
 * Carries the ids of the jobs queued by a media save.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Common.Services
{
    public class MediaServiceSaveResponse
    {
        public IList<Int32> QueuedJobId { get; set; }
    }
}
