/*
 * A stored OAuth authorization token with its client, redirect target, PIN code, UTC-marked expiry
 * and free-form data, keyed by an integer Id.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Lib.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbOAuthAuthorizationToken : IItem<int>
{
    public int Id { get; set; }

    public string AuthorizationToken { get; set; }

    public string ClientId { get; set; }

    public string RedirectUrl { get; set; }

    public string PinCode { get; set; }

    [DateTimeKind(DateTimeKind.Utc)]
    public DateTime Expires { get; set; }

    public string Data { get; set; }
}
