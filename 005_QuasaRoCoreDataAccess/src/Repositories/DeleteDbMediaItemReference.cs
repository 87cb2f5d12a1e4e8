using System.Collections.Generic;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// References of a media item and its versions
	/// </summary>
	public class DeleteDbMediaItemReference
	{
		/// <summary>
		/// Id of the media item whose references are listed.
		/// </summary>
		public int MediaItemId { get; set; }

		/// <summary>
		/// One entry per version of the item, each with its own content references.
		/// </summary>
		public List<DeleteDbMediaVersionReference> Versions { get; set; }
	}
}
