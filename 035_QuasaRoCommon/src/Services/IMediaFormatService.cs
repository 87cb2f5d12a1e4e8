/*
 * Media format operations: the OriginalFormat property, Find by MediaFormatQuery returning a
 * concrete List, store, delete by id, and FindFormats, which takes a list of template formats as
 * input.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    public interface IMediaFormatService : IService
    {
        OriginalFormat OriginalFormat { get; }
        List<MediaFormatBase> Find(MediaFormatQuery q);
        MediaFormatBase Store(MediaFormatBase format);
        void Delete(int formatId);
        IList<MediaFormatBase> FindFormats(IList<MediaFormatBase> templates);
    }
}
