/*
 * Stores a consent agreement with its name, archived and locked flags and its files, and converts
 * to and from the domain ConsentAgreement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbConsentAgreement : IItem<int>
    {
        public DbConsentAgreement()
        {
        }

        /// <summary>
        /// Only the scalar fields are copied; Files stays null on an object built this way.
        /// </summary>
        public DbConsentAgreement(ConsentAgreement consentAgreement)
        {
            Id = consentAgreement.Id;
            Name = consentAgreement.Name;
            Archived = consentAgreement.Archived;
            Locked = consentAgreement.Locked;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public bool Archived { get; set; }

        public bool Locked { get; set; }

        public IList<DbConsentAgreementFile> Files { get; set; }

        public ConsentAgreement ToConsentAgreement()
        {
            // Each file is converted through DbConsentAgreementFile; a null Files list stays null.
            return new ConsentAgreement
            {
                Id = Id,
                Name = Name,
                Archived = Archived,
                Locked = Locked,
                Files = Files?.Select(f => f.ToConsentAgreementFile()).ToList()
            };
        }
    }
}
