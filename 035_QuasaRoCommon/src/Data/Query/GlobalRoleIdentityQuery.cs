using System;

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    public class GlobalRoleIdentityFilter : IVFilter
    {
        public string ClaimType { get; set; }

        public string ClaimValue { get; set; }

        /// <summary>
        /// Null means no role restriction.
        /// </summary>
        public GlobalRoles? Roles { get; set; }

        public GlobalRoleIdentityFilter()
        {
        }

        protected GlobalRoleIdentityFilter(GlobalRoleIdentityFilter filter)
            : base(filter)
        {
            ClaimType = filter.ClaimType;
            ClaimValue = filter.ClaimValue;
            Roles = filter.Roles;
        }

        public override object Clone()
        {
            return new GlobalRoleIdentityFilter(this);
        }
    }

    [Serializable]
    public class GlobalRoleIdentityQuery : IVQuery<GlobalRoleIdentityFilter>
    {
    }
}
