/*
 * Holds the numeric id of a search index listed by the engine.
 */
namespace QuasaRo.Core.Search.Azure
{
	using QuasaRo.Core.Common.Search;

	public class AzureSearchEngineIndex : IAssetSearchEngineIndex
	{
		public AzureSearchEngineIndex(int id)
		{
			this.Id = id;
		}

		public int Id { get; set; }
	}
}
