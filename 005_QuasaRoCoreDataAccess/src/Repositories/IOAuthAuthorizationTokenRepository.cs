/*
 * Repository for OAuth authorization tokens with integer keys, adding lookup by token or by PIN.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IOAuthAuthorizationTokenRepository : ICrudRepository<DbOAuthAuthorizationToken, int>
	{
		DbOAuthAuthorizationToken GetByToken(string token);

		DbOAuthAuthorizationToken GetByPin(string pin);
    }
}
