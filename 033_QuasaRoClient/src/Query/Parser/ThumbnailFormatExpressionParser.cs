/*
 * Extends the media format parser for thumbnails. Equality comparisons on Width, Height,
 * AspectRatio and KeepAspectRatio are written onto the parser's Format object rather than onto a
 * query filter. Each handler overwrites its property, so two comparisons on the same member keep
 * the one handled last.
 */
using System;

using System.Linq.Expressions;

using QuasaRo.Client.Exceptions;

using QuasaRo.Common.Extensions;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Query.Parser
{
    public class ThumbnailFormatExpressionParser : MediaFormatBaseExpressionParser<ThumbnailFormat>
    {
        public ThumbnailFormatExpressionParser()
        {
            // Width and Height are extracted as nullable ints, matching their member types, so a
            // null comparison value can be carried through to the format.
            this.AddMapping<int?>(IvQueryMapping.Equals, x => x.Width, 
                (xp, args) =>
                {
                    this.Format.Width= 
                        ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, ThumbnailFormat, int?>((BinaryExpression)xp, x => x.Width);
                    return null;
                });

            this.AddMapping<int?>(IvQueryMapping.Equals, x => x.Height, 
                (xp, args) =>
                {
                    this.Format.Height =
                        ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, ThumbnailFormat, int?>((BinaryExpression)xp, x => x.Height);
                    return null;
                });

            // AspectRatio is a double taken as compared, with no rounding. For example, a
            // comparison with 1.5 stores exactly 1.5.
            this.AddMapping<double>(IvQueryMapping.Equals, x => x.AspectRatio,
                (xp, args) =>
                {
                    this.Format.AspectRatio=
                        ExpressionTreeHelpers.GetValueFromEqualsExpression<double, ThumbnailFormat, double>((BinaryExpression)xp, x => x.AspectRatio);
                    return null;
                });

            this.AddMapping<bool>(IvQueryMapping.Equals, x => x.KeepAspectRatio,
                (xp, args) =>
                {
                    this.Format.KeepAspectRatio=
                        ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, ThumbnailFormat, bool>((BinaryExpression)xp, x => x.KeepAspectRatio);
                    return null;
                });
        }
    }
}
