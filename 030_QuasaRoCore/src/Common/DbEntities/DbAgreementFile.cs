/*
 * Holds one file attached to an agreement, keyed by a Guid and tied to its agreement by
 * AgreementId, with the file content as a byte array, and converts it to and from the domain
 * AgreementFile.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbAgreementFile
    {
        public DbAgreementFile()
        {
        }

        public DbAgreementFile(AgreementFile agreementFile)
        {
            Id = agreementFile.Id;
            FileName = agreementFile.FileName;
            // The array reference is assigned, not copied, so this object and the source share one
            // buffer.
            Data = agreementFile.Data;
            AgreementId = agreementFile.AgreementId;
        }

        public Guid Id { get; set; }
        public int AgreementId { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public byte[] Data { get; set; }

        public AgreementFile ToAgreementFile()
        {
            return new AgreementFile
            {
                Id = Id,
                FileName = FileName,
                Size = Size,
                Data = Data
            };
        }
    }
}
