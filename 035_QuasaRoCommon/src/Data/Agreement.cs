using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// An agreement (licence, model release, ...) that media items can be linked to, valid until
    /// ValidToDate or without end when that is null.
    /// </summary>
    [Serializable]
    public class AgreementListData : IItem<int>
    {
        public int Id { get; set; }

        public string AgreementIdentifier { get; set; }

        public LegalBasis LegalBasis { get; set; }

        public DateTime? ValidToDate { get; set; }

        public DateTime DateCreated { get; set; }

        public string DocumentLink { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>
    /// An agreement with its attached files.
    /// </summary>
    [Serializable]
    public class Agreement : AgreementListData
    {
        public List<AgreementFile> AgreementFiles { get; set; }
    }

    [Serializable]
    public class AgreementFile
    {
        public Guid Id { get; set; }

        public int AgreementId { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The file's length in bytes.
        /// </summary>
        public long Size { get; set; }

        public byte[] Data { get; set; }
    }
}
