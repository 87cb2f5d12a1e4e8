/*
 * Stores a person asked for consent, with contact details, extra info kept as JSON text, an auth
 * token with an expiry, and the consent agreements linked to them. The constructor serializes
 * ConsentUser.Info to JSON, and ToConsentUser parses it back with ConsentUserInfo.Parse.
 * ToConsentUser also turns each linked DbConsentUserAgreement into its data form.
 * InvitationEmailValidTime compares AuthTokenExpires with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Extensions;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbConsentUser : IItem<int>
    { 
        public DbConsentUser()
        {
        }

        public DbConsentUser(ConsentUser consentUser)
        {
            Id = consentUser.Id;
            FirstName = consentUser.FirstName;
            LastName = consentUser.LastName;
            Email = consentUser.Email;
            Comment = consentUser.Comment;
            // Null info stays null instead of becoming JSON text.
            Info = consentUser.Info?.ToJson();
            
        }

        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string Comment { get; set; }

        public string AuthToken { get; set; }
        public DateTimeOffset? AuthTokenExpires { get; set; }

        public bool? Deleted { get; set; }

        public string Info { get; set; }

        public IList<DbConsentUserAgreement> ConsentUserAgreements { get; set; }

        /// <summary>
        /// How long the link of the last sent email (its auth token) stays valid; zero when it has expired.
        /// </summary>
        public TimeSpan InvitationEmailValidTime()
        {
            // Without an expiry the link counts as already expired, so the result is zero.
            if (AuthTokenExpires == null)
                return TimeSpan.Zero;
            // For an expiry two hours ahead this gives 2:00:00; a past expiry gives a negative
            // span, which the next line clamps to zero.
            TimeSpan left = AuthTokenExpires.Value - DateTimeOffset.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        public ConsentUser ToConsentUser()
        {
            var consentUser = new ConsentUser
            {
                Id = Id,
                FirstName = FirstName,
                LastName = LastName,
                Email = Email,
                Comment = Comment,
                AuthTokenExpires = AuthTokenExpires,
                Info = ConsentUserInfo.Parse(Info)
            };

            // A null or empty agreement list leaves ConsentUserAgreements unset on the result.
            if (ConsentUserAgreements?.Count > 0)
            {
                consentUser.ConsentUserAgreements =
                    ConsentUserAgreements.Select(cua => cua.ToConsentUserAgreementData()).ToArray();

                var filterFlags = ConsentUserAgreementStatusFilterFlag.None;

                foreach (var cuad in consentUser.ConsentUserAgreements)
                {
                    filterFlags |= cuad.GetFilterStatus();
                }
            }

            return consentUser;
        }
    }
}
