/*
 * Extends the media format parser so that equality tests on the Width, Height, AspectRatio and
 * KeepAspectRatio of WebMediaFormat set matching values on the Format being built.
 */
using System.Linq.Expressions;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Query.Parser
{
  public class WebMediaFormatExpressionParser : MediaFormatBaseExpressionParser<WebMediaFormat>
  {
    public WebMediaFormatExpressionParser()
    {
      // For example, f => f.Width == 800 sets Format.Width to 800. Width and Height are nullable,
      // so the helper yields int? directly.
      AddMapping<int?>(IvQueryMapping.Equals, x => x.Width, (xp, args) =>
      {
        Format.Width = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, WebMediaFormat, int?>(
          (BinaryExpression) xp, x => x.Width);
        return null;
      });
      AddMapping<int?>(IvQueryMapping.Equals, x => x.Height, (xp, args) =>
      {
        Format.Height = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, WebMediaFormat, int?>(
          (BinaryExpression)xp, x => x.Height);
        return null;
      });
      // AspectRatio and KeepAspectRatio are read as non-nullable double and bool, matching the
      // property types.
      AddMapping<double>(IvQueryMapping.Equals, x => x.AspectRatio, (xp, args) =>
      {
        Format.AspectRatio = ExpressionTreeHelpers.GetValueFromEqualsExpression<double, WebMediaFormat, double>(
          (BinaryExpression)xp, x => x.AspectRatio);
        return null;
      });
      // Only Equals comparisons are registered, so other operators on these members get no mapping
      // from this class.
      AddMapping<bool>(IvQueryMapping.Equals, x => x.KeepAspectRatio, (xp, args) =>
      {
        Format.KeepAspectRatio = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, WebMediaFormat, bool>(
          (BinaryExpression)xp, x => x.KeepAspectRatio);
        return null;
      });

    }
  }
}
