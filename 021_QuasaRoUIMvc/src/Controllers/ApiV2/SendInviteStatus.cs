/*
 * Result of sending an invite: the invite was sent, the current invite is still valid, or the send
 * failed.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    public enum SendInviteStatus
    {
        InviteSent,
        CurrentInviteStillValid,
        SendFailed
    }
}
