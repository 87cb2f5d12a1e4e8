/*
 * Describes one file of a consent agreement: its name, content type, last modification time and
 * whether it is completed, and converts it to the domain ConsentAgreementFile.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbConsentAgreementFile : IItem<int>
    {
        public DbConsentAgreementFile()
        {
        }

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Ties the file to its DbConsentAgreement through that agreement's Id.
        /// </summary>
        public int ConsentAgreementId { get; set; }

        public string ContentType { get; set; }

        public DateTimeOffset LastModified { get; set; }

        public bool Completed { get; set; }

        public ConsentAgreementFile ToConsentAgreementFile()
        {
            return new ConsentAgreementFile
            {
                Id = Id,
                Name = Name,
                Completed = Completed,
                LastModified = LastModified,
                ContentType = ContentType
            };
        }
    }
}
