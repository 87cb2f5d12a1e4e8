/*
 * Stores a client application's identity record keyed by a string id and maps it to and from the
 * domain ClientIdentity. The mapping covers the id, application name, author, redirect URL and
 * impersonation flag; PasswordHash and Config are set only directly on this object.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbClientIdentity : IItem<string>
    {
        public string Id { get; set; }
        
        public string PasswordHash { get; set; }
        public bool AllowImpersonate { get; set; }

        public string ApplicationName { get; set; }

        public string Author { get; set; }

        public string RedirectUrl { get; set; }

        public string Config { get; set; }

        public DbClientIdentity()
        {
        }

        public DbClientIdentity(ClientIdentity identity)
        {
            // A null identity gives an object with every property at its default instead of an
            // exception.
            if (identity == null) return;
            Id = identity.Id;
            AllowImpersonate = identity.AllowImpersonate;
            RedirectUrl = identity.RedirectUrl;
            Author = identity.Author;
            ApplicationName = identity.ApplicationName;
        }

        public ClientIdentity ToClientIdentity()
        {
            return new ClientIdentity
            {
                ApplicationName = ApplicationName,
                Author = Author,
                Id = Id,
                RedirectUrl = RedirectUrl,
                AllowImpersonate = AllowImpersonate
            };
        }
    }
}
