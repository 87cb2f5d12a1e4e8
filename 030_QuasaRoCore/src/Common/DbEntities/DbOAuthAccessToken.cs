/*
 * A stored OAuth access token with its ticket and an expiry that is marked as UTC by the
 * DateTimeKind attribute.
 */
using System;
using QuasaRo.Core.Lib.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbOAuthAccessToken
{
	public string AccessToken { get; set; }

	public string AuthTicket { get; set; }

	[DateTimeKind(DateTimeKind.Utc)]
	public DateTime Expires { get; set; }

	public DbOAuthAccessToken()
	{
	}

	public DbOAuthAccessToken(string accessToken, string authTicket, DateTime expires)
	{
		AccessToken = accessToken;
		AuthTicket = authTicket;
		Expires = expires;
	}
}
