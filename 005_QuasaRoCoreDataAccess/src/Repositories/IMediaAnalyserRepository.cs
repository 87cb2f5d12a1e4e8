using System.Collections.Generic;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository for media analysers
    /// </summary>
    public interface IMediaAnalyserRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Registers the media analyser.
        /// </summary>
        void RegisterMediaAnalyser(DbMediaAnalyserType mediaAnalyserType);

        /// <summary>
        /// Get all the media analyser types.
        /// </summary>
        /// <returns>List of all the media analyser types.</returns>
        IList<DbMediaAnalyserType> GetAllMediaAnalyserTypes();

        /// <summary>
        /// Method is removed - Use IInnerMediaAnalyseService.ActiveMediaAnalysers instead.
        /// </summary>
        [System.Obsolete("Method is removed. Use IInnerMediaAnalyseService.ActiveMediaAnalysers instead.")]
        IList<CorePluginInfo<IMediaAnalyser>> GetActiveMediaAnalysers();

        /// <summary>
        /// Unregister the media analyser.
        /// </summary>
        void UnregisterMediaAnalyser(int mediaAnalyserTypeId);
    }
}
