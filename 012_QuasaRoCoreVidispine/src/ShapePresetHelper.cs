using System;
using System.Collections.Generic;
using QuasaRo.Core.Conversion;
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.Core.Vidispine
{
    /// <summary>
    /// A facade that provides callers a clearer interface to the shape tags.
    /// </summary>
    public interface IShapePresetHelper
    {
        /// <summary>
        /// Finds all shape presets that have format equals to a subtype of the mime type.
        /// </summary>
        /// <param name="mimeType">The mime type we want to convert an to.</param>
        /// <returns>A list of named compatible presets.</returns>
        IList<string> FindMatchingShapePresets(string mimeType);
    }

    /// <summary>
    /// Presets are loaded once per instance, so a long-lived instance will not see presets added on
    /// the server later.
    /// </summary>
    public class ShapePresetHelper : IShapePresetHelper
    {
        private IEnumerable<TranscodePresetDocument> CurrentShapePresets
        {
            get
            {
                // The first access runs the download; if it throws, Lazy caches the exception and
                // later calls rethrow it.
                return _lazyCurrentShapePresets.Value;
            }
        }

        public IList<string> FindMatchingShapePresets(string mimeType)
        {
            var result = new List<string>();
            var subType = ContentTypeUtil.GetSubType(mimeType);
            foreach (var shapeTag in CurrentShapePresets)
            {
                // Presets with a null Format never match, and a mime type whose subtype is null
                // matches only those.
                if (string.Equals(shapeTag.Format, subType, StringComparison.CurrentCultureIgnoreCase))
                {
                    result.Add(shapeTag.Name);
                }
            }
            return result;
        }

       
        //Download all presets once, on first use. Should not change during operation
        private readonly Lazy<IList<TranscodePresetDocument>> _lazyCurrentShapePresets = new Lazy<IList<TranscodePresetDocument>>(() =>
            {
                var transcodePresets = new List<TranscodePresetDocument>();
                var apiHelper = new global::QuasaRo.Vidispine.Common.ApiHelper(null);
                var keyList = apiHelper.Get<URIListDocument>("shape-tag", null, "application/json", "application/json");
                foreach (var uri in keyList.Uri)
                {
                    // Each key from the list is fetched as its own request, so the first call
                    // costs one request plus one per preset.
                    var tag = apiHelper.Get<TranscodePresetDocument>("shape-tag/" + uri, null, "application/json", "application/json");
                    // A preset without a usable name falls back to its key, so every returned
                    // entry has a name to match on.
                    if (string.IsNullOrWhiteSpace(tag.Name))
                    {
                        tag.Name = uri;
                    }
                    transcodePresets.Add(tag);
                }
                return transcodePresets;
            });
    }
}
