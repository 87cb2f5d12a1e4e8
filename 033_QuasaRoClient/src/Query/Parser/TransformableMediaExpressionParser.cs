/*
 * Adds image transformation calls to the media parser for formats derived from
 * TransformableFormat. Resize, Crop and ApplyEffects calls on a media Id are turned into Effect
 * objects. These are appended to the effect list of the query filter's format, in the order the
 * handlers run. Call arguments are read by position starting at index 1, and argument 0 is not
 * read. Each handler returns null and works only through the shared Query.
 */
using System.Collections.Generic;

using System.Linq.Expressions;

using QuasaRo.Client.Configuration;

using QuasaRo.Common.Extensions;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Data;

using QuasaRo.Common.Data.Caching;

namespace QuasaRo.Client.Query.Parser
{
    public class TransformableMediaExpressionParser<TMedia, TMediaFormat> : MediaExpressionParser<TMedia, TMediaFormat>
        where TMediaFormat : TransformableFormat, new()
        where TMedia : Media
    {
        public TransformableMediaExpressionParser(QuasaRo.Client.Configuration.QuasaRoClientOptions options, IObjectCache objectCache)
            : base(options, objectCache)
        {
            this.AddMapping<int>(IvQueryMapping.Resize, x => x.Id, (xp, args) =>
            {
                // A missing width or height becomes 0 through GetValueOrDefault. For example,
                // arguments 200, null and a mode yield a 200 by 0 resize.
                int? width = ExpressionTreeHelpers.GetValueFromExpression<int?>(args[1]);
                int? height = ExpressionTreeHelpers.GetValueFromExpression<int?>(args[2]);
                ResizeMode resizemode = ExpressionTreeHelpers.GetValueFromExpression<ResizeMode>(args[3]);

                ResizeEffect resizeEffect = new ResizeEffect(width.GetValueOrDefault(), height.GetValueOrDefault(), resizemode);
                
                // Effects accumulate rather than replace, so a Resize followed by a Crop leaves
                // both in the list in that order.
                this.Query.Filter.Format.Effects.Add(resizeEffect);

                return null;

            });

            this.AddMapping<int>(IvQueryMapping.Crop, x => x.Id, (xp, args) =>
            {
                // Crop reads four non-nullable ints from positions 1 to 4 as x, y, width and
                // height.
                int x = ExpressionTreeHelpers.GetValueFromExpression<int>(args[1]);
                int y = ExpressionTreeHelpers.GetValueFromExpression<int>(args[2]);
                int width = ExpressionTreeHelpers.GetValueFromExpression<int>(args[3]);
                int height = ExpressionTreeHelpers.GetValueFromExpression<int>(args[4]);

                CropEffect cropEffect = new CropEffect(x, y, width, height);

                this.Query.Filter.Format.Effects.Add(cropEffect);

                return null;

            });

            this.AddMapping<int>(IvQueryMapping.ApplyEffects, x => x.Id, (xp, args) =>
            {
                IEnumerable<Effect> effects = ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<Effect>>(args[1]);

                // A null effect collection adds nothing. Otherwise each effect is appended after
                // any earlier ones, keeping the collection's order.
                if (effects != null)
                {
                    foreach (Effect effect in effects)
                    {
                        this.Query.Filter.Format.Effects.Add(effect);
                    }
                }

                return null;

            });
        }
    }
}
