/*
 * Stores a hash string with a content length under an integer id; it has no conversion logic.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbContentHash
    {
        public int Id { get; set; }
        public long ContentLength { get; set; }
        public string Hash { get; set; }

        public DbContentHash()
        {
        }
    }
}
