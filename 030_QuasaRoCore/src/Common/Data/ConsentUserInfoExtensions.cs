/*
 * Updates a user's email and login tracking fields. Each method returns true when it changed
 * something, so callers know whether to save.
 */
using System;

namespace QuasaRo.Core.Common.Data
{
    public static class ConsentUserInfoExtensions
    {
        /// <summary>
        /// Always returns true. The UTC DateTime is stored as a DateTimeOffset with zero offset.
        /// </summary>
        public static bool EmailSendFailed(this ConsentUserInfo info, string errorMessage)
        {
            info.LastEmailErrorMessage = errorMessage;
            info.LastEmailErrorDate = DateTime.UtcNow;

            info.NoOfEmailErrors++;

            return true;
        }

        public static bool ResetEmailErrorStatus(this ConsentUserInfo info)
        {
            if (info.NoOfEmailErrors == 0 && info.LastEmailErrorMessage == null && info.LastEmailErrorDate == null)
            {
                return false;
            }

            info.NoOfEmailErrors = 0;
            info.LastEmailErrorMessage = null;
            info.LastEmailErrorDate = null;

            return true;
        }

        /// <summary>
        /// Sets the send time and clears the error fields, but leaves NoOfInvitesSent unchanged.
        /// </summary>
        public static bool LoginLinkSent(this ConsentUserInfo info)
        {
            info.LastConsentInviteSent = DateTimeOffset.UtcNow;

            info.ResetEmailErrorStatus();

            return true;
        }

        public static bool ConsentInviteSent(this ConsentUserInfo info, bool isReminder)
        {
            // A reminder adds one to the count, while a fresh invite restarts it at 1. From a
            // count of 2 a reminder gives 3 and a new invite gives 1.
            info.NoOfInvitesSent = isReminder ? info.NoOfInvitesSent + 1 : 1;
            info.LastConsentInviteSent = DateTimeOffset.UtcNow;

            info.ResetEmailErrorStatus();

            return true;
        }

        public static bool UserLoggedIn(this ConsentUserInfo info)
        {
            info.LastLogin = DateTimeOffset.UtcNow;

            return true;
        }

        public static bool ResetEmailStatus(this ConsentUserInfo info)
        {
            // The non-short-circuit | runs both resets, so the error status is always reset too.
            return info.ResetConsentInviteStatus() | info.ResetEmailErrorStatus();
        }

        /// <summary>
        /// Returns false when there is already no send date and a zero count, so nothing needs
        /// saving.
        /// </summary>
        public static bool ResetConsentInviteStatus(this ConsentUserInfo info)
        {
            if (info.LastConsentInviteSent == null && info.NoOfInvitesSent == 0)
            {
                return false;
            }

            info.NoOfInvitesSent = 0;
            info.LastConsentInviteSent = null;

            return true;
        }
    }
}
