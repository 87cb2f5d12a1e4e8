using System.Linq.Expressions;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// Maps comparisons on image format properties onto the format being built.
    /// </summary>
    public class ImageFormatExpressionParser : MediaFormatBaseExpressionParser<ImageFormat>
    {
        public ImageFormatExpressionParser()
        {
            AddMapping<int?>(IvQueryMapping.Equals, x => x.Width, (xp, args) =>
            {
                Format.Width = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, ImageFormat, int?>((BinaryExpression)xp, x => x.Width);
                return null;
            });
            AddMapping<int?>(IvQueryMapping.Equals, x => x.Height, (xp, args) =>
            {
                Format.Height = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, ImageFormat, int?>((BinaryExpression)xp, x => x.Height);
                return null;
            });
            AddMapping<double>(IvQueryMapping.Equals, x => x.AspectRatio, (xp, args) =>
            {
                Format.AspectRatio = ExpressionTreeHelpers.GetValueFromEqualsExpression<double, ImageFormat, double>((BinaryExpression)xp, x => x.AspectRatio);
                return null;
            });
            AddMapping<bool>(IvQueryMapping.Equals, x => x.KeepAspectRatio, (xp, args) =>
            {
                Format.KeepAspectRatio = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, ImageFormat, bool>((BinaryExpression)xp, x => x.KeepAspectRatio);
                return null;
            });
            AddMapping<int?>(IvQueryMapping.Equals, x => x.Dpi, (xp, args) =>
            {
                Format.Dpi = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, ImageFormat, int?>((BinaryExpression)xp, x => x.Dpi);
                return null;
            });
            AddMapping<byte?>(IvQueryMapping.Equals, x => x.CompressionQuality, (xp, args) =>
            {
                Format.CompressionQuality = ExpressionTreeHelpers.GetValueFromEqualsExpression<byte?, ImageFormat, byte?>((BinaryExpression)xp, x => x.CompressionQuality);
                return null;
            });
            AddMapping<string>(IvQueryMapping.Equals, x => x.IccProfile, (xp, args) =>
            {
                Format.IccProfile = ExpressionTreeHelpers.GetValueFromEqualsExpression<string, ImageFormat, string>((BinaryExpression)xp, x => x.IccProfile);
                return null;
            });
        }
    }
}
