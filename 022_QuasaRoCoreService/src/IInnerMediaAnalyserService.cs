/*
 * Extends IMediaAnalyserService with listing, creating and removing the database records of media
 * analyser types; removal takes a type id, creation a full DbMediaAnalyserType.
 */
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Core.Service
{
    public interface IInnerMediaAnalyserService : IMediaAnalyserService, IServiceBase
    {
        IList<DbMediaAnalyserType> GetAllDbMediaAnalysers();

        void RemoveDbMediaAnalyser(int mediaAnalyserTypeId);

        void CreateDbMediaAnalyser(DbMediaAnalyserType analyserType);

    }
}
