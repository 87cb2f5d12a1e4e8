namespace QuasaRo.UI.Mvc.Controllers.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Caching;
    using System.Web.Security;

    using QuasaRo.Common.Data.Caching;

    using log4net;

    public class IdentityService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IdentityService));

        private static readonly object InstanceLock = new object();

        private static IdentityService _instance;

        private readonly CacheHelper _helper;

        /// <summary>
        /// Double-checked locking builds one shared instance. The public constructor still allows
        /// others, each with its own cache helper.
        /// </summary>
        public static IdentityService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new IdentityService();
                        }
                    }
                }

                return _instance;
            }
        }

        public IdentityService()
        {
            _helper = new CacheHelper(typeof(IdentityService));
        }

        public IList<string> FindIdentities(string searchString, int maxHits = 10)
        {
            Log.Debug(string.Format("FindIdentities({0}, {1})", searchString, maxHits));

            // first normalize glob pattern
            var pattern = (searchString ?? "%").Replace('*', '%');

            // then make actual regex pattern
            var rexpattern = !string.IsNullOrEmpty(searchString) ? MakeRegexPattern(searchString) : ".";
            var rex = new Regex(pattern: rexpattern, options: RegexOptions.IgnoreCase);

            // at this point we have a pattern that should work for .net regex

            // find users and turn them into a list of username
            int id;
            // The membership provider receives "%" wildcards, not the regex. Page index 0 returns
            // only the first maxHits users.
            var mlist = Membership.FindUsersByName(pattern, 0, maxHits, out id);
            List<string> users = null;
            if (mlist != null && mlist.Count > 0)
            {
                Log.Debug(string.Format("Found {0} users for searchstring \"{1}\"", mlist.Count, pattern));
                users = mlist.Cast<MembershipUser>().Select(m => m.UserName).ToList();
            }

            List<string> roles = null;

            // add any roles
            if (Roles.Enabled)
            {
                // get roles
                // add regex string search to the roles
                var allroles = _helper.GetOrCreate(
                    "AllRoles",
                    Roles.GetAllRoles,
                    relativeSliding: TimeSpan.FromMinutes(30));
                if (allroles != null && allroles.Length > 0)
                {
                    Log.Debug(string.Format("Found {0} roles ", allroles.Count()));
                    // Roles are capped at 10 whatever maxHits is.
                    roles = allroles.Where(s => rex.IsMatch(s)).Take(10).ToList();
                }
            }

            var list = new List<string>();
            if (users != null && users.Count > 0)
            {
                list.AddRange(users);
            }

            if (roles != null && roles.Count > 0)
            {
                list.AddRange(roles);
            }

            // Sorting before the cap keeps the alphabetically first names. Users and roles are
            // mixed, so roles can push users out.
            list.Sort();
            return list.Take(maxHits).ToList();
        }

        public IList<string> FindRoles(string searchstring, int maxHits = 10)
        {
            var allroles = _helper.GetOrCreate(
                    "AllRoles",
                    Roles.GetAllRoles,
                    relativeSliding: TimeSpan.FromMinutes(30));

            // This is a plain case-sensitive prefix match, and stars have no wildcard meaning
            // here.
            return allroles.Where(s => s.StartsWith(searchstring)).Take(maxHits).ToList();
        }

        /// <summary>
        /// Make the glob search string into a string that is actually valid regex pattern while taking escaped characters into consideration
        /// </summary>
        /// <param name="searchString">
        /// Search string to make regex of
        /// </param>
        /// <returns>
        /// Returns string that can be used in Regex functions
        /// </returns>
        private static string MakeRegexPattern(string searchString)
        {
            if (string.IsNullOrEmpty(searchString))
            {
                return searchString;
            }

            // Matches only a star preceded by an even number of backslashes, so escaped stars
            // survive the split. For example, "a*b" splits into "a" and "b", but "a\*b" stays
            // whole.
            var rold = @"(?<=(?:^|[^\\])(?:\\\\)*)\*";

            // now start processing
            var split = Regex.Split(searchString, rold);
            if (split.Length > 1)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < split.Length; i++)
                {
                    var s = split[i];
                    if (s.Length > 0)
                    {
                        s = EscapeRegex(s);
                    }

                    if (i > 0)
                    {
                        // Each unescaped star becomes ".*" between pieces. For example, "jo*n"
                        // gives "^jo.*n$".
                        sb.Append(".*");
                    }

                    sb.Append(s);
                }

                searchString = sb.ToString();
            }
            else
            {
                searchString = EscapeRegex(searchString);
            }

            // The anchors make the whole role name match, not just part of it.
            return "^" + searchString + "$";
        }

        private static string EscapeRegex(string s)
        {
            // first unescape *
            var r3 = @"(?<=(?:^|[^\\])(?:\\\\)*)\\\*";
            // Turns an escaped "\*" back into "*" before Regex.Escape, so it matches a literal
            // star.
            s = Regex.Replace(s, r3, "*");

            // now make unescaped slashes normal slashes again
            var r4 = @"(?<=(?:^|[^\\]))\\\\";
            // Collapses a doubled backslash to one, so Regex.Escape yields a single literal
            // backslash.
            s = Regex.Replace(s, r4, @"\");

            // finally escape the whole thing to make it valid C# regex
            s = Regex.Escape(s);

            return s;
        }
    }
}
