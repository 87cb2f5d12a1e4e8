/*
 * Stores a media format row keyed by Id, with its type id, Data text, Hash and flags, and offers a
 * shallow copy constructor.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaFormat : IItem<int>
    {
        public int Id { get; set; }
        public int TypeId { get; set; }
        public string Data { get; set; }
        public string Name { get; set; }
        public bool SystemFormat { get; set; }
        public string Hash { get; set; }
        public bool Deleted { get; set; }
        public bool Index { get; set; }
        public bool AutoConvert { get; set; }

        public DateTime LastModified { get; set; }

        public DbMediaFormat()
        {
        }

        // shallow copy ctor:
        public DbMediaFormat(DbMediaFormat format)
        {
            // CopyFrom copies every property except LastModified, which keeps its default value in
            // the copy. A null source throws ArgumentNullException.
            CopyFrom(format);
        }


        private void CopyFrom(DbMediaFormat format)
        {
            if (format == null)
                throw new ArgumentNullException("format");


            Id = format.Id;
            TypeId = format.TypeId;
            Data = format.Data;
            Name = format.Name;
            SystemFormat = format.SystemFormat;
            Hash = format.Hash;
            Deleted = format.Deleted;
            Index = format.Index;
            AutoConvert = format.AutoConvert;
        }
    }
}
