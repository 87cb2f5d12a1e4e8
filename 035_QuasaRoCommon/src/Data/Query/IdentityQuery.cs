/*
 * Defines a serializable identity filter with a free search string, name, email, optional roles,
 * identity type and paging values, plus an empty query class typed on that filter. Clone goes
 * through the protected copy constructor, which lets the IVFilter base copy its own state first
 * and then copies each property declared here.
 */
using System;
// ReSharper disable UnusedMember.Global

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    [Obsolete("Identity is no longer used. Use GlobalRoleIdentity instead")]
    public class IdentityFilter : IVFilter
    {
        public string SearchString { get; set; }

        /// <summary>
        /// A new filter starts with IdentityTypes.Any until a setter or the copy constructor
        /// replaces it.
        /// </summary>
        private IdentityTypes _identityTypes = IdentityTypes.Any;

        public IdentityTypes IdentityTypes
        {
            get { return _identityTypes; }
            set { _identityTypes = value; }
        }

        public string Name { get; set; }

        /// <summary>
        /// Nullable so that an unset roles value can be told apart from any GlobalRoles value.
        /// </summary>
        public GlobalRoles? Roles { get; set; }

        public string Email { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public IdentityFilter()
        {
        }

        protected IdentityFilter(IdentityFilter i)
            : base(i)
        {
            SearchString = i.SearchString;
            IdentityTypes = i.IdentityTypes;
            Roles = i.Roles;
            Name = i.Name;
            Email = i.Email;
            PageIndex = i.PageIndex;
            PageSize = i.PageSize;
        }

        public override object Clone()
        {
            return new IdentityFilter(this);
        }
    }

    [Obsolete("Identity is no longer used. Use GlobalRoleIdentity instead")]
    [Serializable]
    public class IdentityQuery : IVQuery<IdentityFilter>
    {
    }
}
