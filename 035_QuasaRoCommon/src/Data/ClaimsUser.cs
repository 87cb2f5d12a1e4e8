/*
 * Presents a claims identity as a User. The username is copied when the object is built. Roles and
 * email address are read from the identity's claims on first access and then kept in the base
 * class.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.IdentityModel.Claims;

namespace QuasaRo.Common.Data
{
    public class ClaimsUser : User
    {
        private readonly IClaimsIdentity _claimsIdentity;
        /// <summary>
        /// Set after the first Roles read, so the claim query runs once and later reads return the
        /// stored list.
        /// </summary>
        private bool _rolesRetrieved;
        private bool _emailRetrieved;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ClaimsUser));

        public override List<string> Roles
        {
            get
            {
                if (!_rolesRetrieved)
                {
                    // Gathers every role claim value in claim order. With no role claims this
                    // gives an empty list, not null.
                    Roles = _claimsIdentity.Claims
                              .Where(c => c.ClaimType == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")
                              .Select(c => c.Value).ToList();
                    _rolesRetrieved = true;
                }

                return base.Roles;
            }
            set
            {
                base.Roles = value;
            }
        }

        public override string EmailAddress
        {
            get
            {
                if (!_emailRetrieved)
                {
                    // Keeps only the first email claim. With none, the stored address is null.
                    EmailAddress = _claimsIdentity.Claims
                              .Where(c => c.ClaimType == ClaimTypes.Email)
                              .Select(c => c.Value).FirstOrDefault();
                    _emailRetrieved = true;
                }

                return base.EmailAddress;
            }
            set
            {
                base.EmailAddress = value;
            }
        }

        public ClaimsUser(IClaimsIdentity claimsIdentity)
        {
            _claimsIdentity = claimsIdentity;
            Username = claimsIdentity.Name;
        }
    }
}
