/*
 * Extends IMediaFormatService and IServiceBase with lookup by integer id and conversion both ways
 * between MediaFormatBase and DbMediaFormat.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    public interface IInnerMediaFormatService : IMediaFormatService, IServiceBase
    {
        MediaFormatBase GetById(int id);

        /// <summary>
        /// Generic, so the caller gets back the same derived format type it passed in.
        /// </summary>
        T EnsureSystemFormat<T>(T template) where T : MediaFormatBase;

        DbMediaFormat ConvertToDbFormat(MediaFormatBase format);

        MediaFormatBase ConvertToFormat(DbMediaFormat dbFormat);
    }
}
