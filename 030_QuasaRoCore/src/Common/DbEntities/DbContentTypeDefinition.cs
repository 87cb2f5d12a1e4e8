/*
 * Associates a file extension with a content type and an icon held as a byte array.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbContentTypeDefinition
    {
        public string Extension { get; set; }

        public string ContentType { get; set; }

        public byte[] Icon { get; set; }

        public DbContentTypeDefinition()
        {
        }
    }
}
