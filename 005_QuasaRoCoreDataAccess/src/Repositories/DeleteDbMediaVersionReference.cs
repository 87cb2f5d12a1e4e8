using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Media content references of a media version
	/// </summary>
	public class DeleteDbMediaVersionReference
	{
		/// <summary>
		/// Id of the media version whose content references are listed.
		/// </summary>
		public int VersionId { get; set; }

		/// <summary>
		/// Content references stored for this version.
		/// </summary>
		public IList<DbMediaContentReference> MediaContentReferences { get; set; }
	}
}
