/*
 * Edits a consent user's Info JSON: it parses the JSON, lets the caller change it, then writes it
 * back.
 */
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;
using System;

namespace QuasaRo.Core.Common.Services
{
    public static class DbConsentUserExtensions
    {
        public static bool UpdateInfo(this DbConsentUser user, Func<ConsentUserInfo, bool> updateInfo)
        {
            var info = ConsentUserInfo.Parse(user.Info);

            // A false result leaves user.Info exactly as it was and is passed on to the caller.
            if (!updateInfo(info))
            {
                return false;
            }

            user.Info = info.ToJson();
            return true;
        }
    }
}
