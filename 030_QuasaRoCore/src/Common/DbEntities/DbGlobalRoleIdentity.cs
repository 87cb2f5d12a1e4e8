/*
 * Maps a claim type and value to a global role, stored as the integer value of the GlobalRoles
 * enum, and converts to and from the domain GlobalRoleIdentity.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbGlobalRoleIdentity 
    {
        public int GlobalRoleId { get; set; }
        public string ClaimValue { get; set; }
        public string ClaimType { get; set; }
        public string DisplayName { get; set; }

        public DbGlobalRoleIdentity()
        {
        }

        public DbGlobalRoleIdentity(GlobalRoleIdentity identity)
        {
             // Null input is rejected before any field is read.
             if (identity == null) throw new ArgumentNullException(nameof(identity));

             ClaimValue = identity.ClaimValue;
             ClaimType = identity.ClaimType;
             // The enum is stored by its numeric value and ToGlobalRoleIdentity casts it back, so
             // renumbering GlobalRoles members would change which role a stored row means.
             GlobalRoleId = (int)identity.Roles;
             DisplayName = identity.DisplayName;
        }

        public GlobalRoleIdentity ToGlobalRoleIdentity()
        {
            return new GlobalRoleIdentity
            {
                ClaimType = ClaimType,
                ClaimValue = ClaimValue,
                Roles = (GlobalRoles)GlobalRoleId,
                DisplayName = DisplayName
            };
        }
    }
}
