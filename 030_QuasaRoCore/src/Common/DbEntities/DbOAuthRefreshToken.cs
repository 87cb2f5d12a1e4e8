/*
 * A stored OAuth refresh token for a client and resource owner; its UTC-marked expiry may be null.
 */
using System;
using QuasaRo.Core.Lib.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbOAuthRefreshToken
{
	public string ClientIdentity { get; set; }

	public string ResourceOwner { get; set; }

	public string RefreshToken { get; set; }

	[DateTimeKind(DateTimeKind.Utc)]
	public DateTime? Expires { get; set; }

	public string Data { get; set; }
}
