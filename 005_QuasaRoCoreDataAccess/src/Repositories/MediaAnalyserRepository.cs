/*
 * Reads and writes media analyser types through a context from CreateContext, opening one context
 * per call and disposing it before returning. The active-analyser list is built from the full list
 * of types, ordered by priority with the highest first.
 */
namespace QuasaRo.Core.DataAccess.Repositories
{
	using System.Collections.Generic;
	using System.Linq;

	using QuasaRo.Common.Data;
	using QuasaRo.Core.Common;
	using QuasaRo.Core.Common.Analysers;
	using QuasaRo.Core.Common.DbEntities;
	using QuasaRo.Core.Common.Data;
	using QuasaRo.Core.Common.Logging;

	internal class MediaAnalyserRepository : IvRepositoryBase, IMediaAnalyserRepository
	{
		#region IMediaAnalyserRepository Members 

		public virtual void RegisterMediaAnalyser(DbMediaAnalyserType mediaAnalyserType)
		{
			using (var context = this.CreateContext())
			{
				context.MediaAnalyserTypes.Add(mediaAnalyserType);
				// SaveChanges must run inside the using block, or the added row is lost when the
				// context is disposed.
				context.SaveChanges(); 
			}
		}

		public virtual void UnregisterMediaAnalyser(int mediaAnalyserTypeId)
		{
			using (var context = this.CreateContext())
			{
				// Find looks the row up by key, and an unknown id yields null, so unregistering a
				// missing type removes nothing and is not an error.
				var mediaProcessor = context.MediaAnalyserTypes.Find(mediaAnalyserTypeId);
				if (mediaProcessor != null)
				{
					context.MediaAnalyserTypes.Remove(mediaProcessor); 
				}

				context.SaveChanges();
			}
		}

		public virtual IList<DbMediaAnalyserType> GetAllMediaAnalyserTypes()
		{
			using (var context = this.CreateContext())
			{
				// ToList runs the query before the context is disposed. For example, priorities 5,
				// 10 and 1 come back in the order 10, 5, 1.
				return context.MediaAnalyserTypes.OrderByDescending(x => x.Priority).ToList();
			}
		}

		[System.Obsolete("Method is removed. Use IInnerMediaAnalyseService.ActiveMediaAnalysers instead.")]
		public virtual IList<CorePluginInfo<IMediaAnalyser>> GetActiveMediaAnalysers()
		{
			var result = new List<CorePluginInfo<IMediaAnalyser>>();
			foreach (var dbStorageType in this.GetAllMediaAnalyserTypes())
			{
				// Each row becomes one plugin info with its id, type name and priority, and null
				// as the third argument. The priority order from GetAllMediaAnalyserTypes is kept.
				result.Add(new CorePluginInfo<IMediaAnalyser>(dbStorageType.MediaAnalyserTypeId, dbStorageType.Type, null, dbStorageType.Priority));
			}

			return result;
		}

		#endregion 
	}
}
