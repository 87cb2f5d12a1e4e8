/*
 * Maps an agreement between its domain form and a stored row, with the agreement's attached files
 * held as a child collection. The constructor copies an Agreement's fields in and turns each
 * attached file into a DbAgreementFile. ToAgreement goes the other way and converts the files
 * back. ToAgreementListData builds a lighter record that leaves the files out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Extensions;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbAgreement : IItem<int>
    {
        public DbAgreement()
        {
        }

        /// <summary>
        /// Copies the scalar fields and converts each AgreementFile through the DbAgreementFile
        /// constructor; a null file list stays null rather than becoming an empty list.
        /// </summary>
        public DbAgreement(Agreement agreement)
        {
            Id = agreement.Id;
            Comment = agreement.Comment;
            DateCreated = agreement.DateCreated;
            AgreementIdentifier = agreement.AgreementIdentifier;
            LegalBasis = agreement.LegalBasis;
            DocumentLink = agreement.DocumentLink;
            ValidToDate = agreement.ValidToDate;
            AgreementFiles = agreement.AgreementFiles?.Select(af => new DbAgreementFile(af))
                .ToList();
        }

        public int Id { get; set; }

        public LegalBasis LegalBasis { get; set; }

        public DateTime? ValidToDate { get; set; }

        public DateTime DateCreated { get; set; }

        public string AgreementIdentifier { get; set; }

        public string DocumentLink { get; set; }

        public string Comment { get; set; }

        public ICollection<DbAgreementFile> AgreementFiles { get; set; }

        public Agreement ToAgreement()
        {
            // A null AgreementFiles collection maps to null, not to an empty list;
            // ToList<AgreementFile> gives the list the domain file type as its element type.
            return new Agreement
            {
                Id = Id,
                Comment = Comment,
                DateCreated = DateCreated,
                AgreementIdentifier = AgreementIdentifier,
                LegalBasis = LegalBasis,
                DocumentLink = DocumentLink,
                ValidToDate = ValidToDate,
                AgreementFiles = AgreementFiles?.Select(f => f.ToAgreementFile()).ToList<AgreementFile>()
            };
        }

        public AgreementListData ToAgreementListData()
        {
            // Never reads AgreementFiles, so list entries can be built whether or not the file
            // collection is filled.
            return new AgreementListData
            {
                Id = Id,
                DateCreated = DateCreated,
                AgreementIdentifier = AgreementIdentifier,
                LegalBasis = LegalBasis,
                DocumentLink = DocumentLink,
                ValidToDate = ValidToDate,
                Comment = Comment,
            };
        }
    }
}
