/*
 * Holds one stored media item: its reference id, which is the key, and its raw bytes. It is marked
 * Serializable.
 */
using System;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    [Serializable]
    public class SmallMediaContent
    {
        public string MediaContentReferenceId { get; set; }

        public byte[] Content { get; set; }
    }
}
