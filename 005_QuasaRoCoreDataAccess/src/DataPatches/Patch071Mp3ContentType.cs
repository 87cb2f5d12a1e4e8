/*
 * Switches mp3 from "audio/mp3" to "audio/mpeg" through the media content repository: first the
 * mp3 content type mapping is set, then existing media with "audio/mp3" are changed to match.
 */
using System;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class Patch071Mp3ContentType : IDataPatch
	{
		public int Version
		{
			get { return 71; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			var repos = IVObjectFactory.GetInstance<IMediaContentRepository>();
			logger.Log("Changing content type mapping");
			repos.SetContentTypeDefinitionMapping("mp3", "audio/mpeg");
			logger.Log("Changing content type for all matching media");
			repos.ChangeContentTypeForReferences("audio/mp3", "audio/mpeg");
		}
	}
}
