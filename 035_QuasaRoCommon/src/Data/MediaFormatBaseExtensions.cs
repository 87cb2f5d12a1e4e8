/*
 * Finds, on a transformable format, the first effect whose runtime type is exactly T.
 */
using System.Linq;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Common.Data
{
    public static class MediaFormatBaseExtensions
    {
        public static T GetEffect<T>(this MediaFormatBase format) where T: Effect
        {
            var transformableFormat = format as TransformableFormat;

            // A null or non-transformable format, or an empty effect list, returns null;
            // subclasses of T are never matched.
            if (transformableFormat?.Effects == null || transformableFormat.Effects.Count == 0)
            {
                return default(T);
            }
            
            return (T) (object) transformableFormat.Effects.FirstOrDefault(e => e.GetType() == typeof(T));
        }
    }
}
