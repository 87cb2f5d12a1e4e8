/*
 * Serializable data-contract record of a named identity, its IdentityTypes kind and its
 * GlobalRoles. The kind has a private setter, so only a constructor can set it, and the copy
 * constructor carries it over to a new instance.
 */
using System;
using System.Runtime.Serialization;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [DataContract]
    [Obsolete("Identity is obsolete. Use GlobalRoleIdentity instead.")]
    public class Identity
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public IdentityTypes Type { get; private set; }


        [DataMember]
        public GlobalRoles Roles { get; set; }

        public Identity()
        {
        }

        [Obsolete("Identity is obsolete. Use GlobalRoleIdentity instead.")]
        public Identity(string name, IdentityTypes type = IdentityTypes.User)
        {
            Name = name;
            Type = type;
        }

        public Identity(Identity identity)
        {
            Name = identity.Name;
            Type = identity.Type;
            Roles = identity.Roles;
        }
    }
}
