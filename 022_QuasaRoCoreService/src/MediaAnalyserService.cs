/*
 * Thin service over the media analyser repository: it lists registered analyser types, registers a
 * new one and unregisters one by id. Each call passes straight through, with no role check of its
 * own.
 */
using System.Collections.Generic;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service;
internal class MediaAnalyserService : ServiceBase, IInnerMediaAnalyserService
{
	public MediaAnalyserService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
	{
	}

	public virtual IList<DbMediaAnalyserType> GetAllDbMediaAnalysers()
	{
		return MediaAnalyserRepository.GetAllMediaAnalyserTypes();
	}

	public virtual void RemoveDbMediaAnalyser(int mediaAnalyserTypeId)
	{
		MediaAnalyserRepository.UnregisterMediaAnalyser(mediaAnalyserTypeId);
	}

	public virtual void CreateDbMediaAnalyser(DbMediaAnalyserType analyserType)
	{
		MediaAnalyserRepository.RegisterMediaAnalyser(analyserType);
	}
}
