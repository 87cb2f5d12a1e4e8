/*
 * Translates LINQ queries over VaultStatistics into a VaultStatisticsQuery and runs it through the
 * vault service.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
  public class
    VaultStatisticsExpressionParser : IvExpressionParser<VaultStatistics, VaultStatisticsQuery, VaultStatisticsFilter>
  {
    public VaultStatisticsExpressionParser()
    {
      // An equality test on Id sets Query.Filter.Id from the expression; for example, s => s.Id ==
      // 5 sets it to 5.
      AddMapping<int>(IvQueryMapping.Equals, x => x.Id, (xp, args) =>
      {
        Query.Filter.Id = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, Vault, int>(
          (BinaryExpression) xp, x => x.Id);
        return null;
      });
    }

    /// <summary>
    /// Opens a service channel on each call and wraps the result with AsQueryable, so any remaining
    /// operators run in memory.
    /// </summary>
    public override IQueryable GetResultFromServer(Type type)
    {
      var vaultService = Client.CreateChannel<IVaultService>();
      var result = vaultService.FindStatistics(Query);

      return result.AsQueryable();
    }
  }
}
