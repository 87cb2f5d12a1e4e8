/*
 * Registers a system metadata definition of string type named "Description" through the metadata
 * definition repository.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class RegisterDescriptionMetadataDefinitionDataPatch : IDataPatch
	{
		public int Version
		{
			get { return 65; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			var repos = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>();
			// The lookup makes the patch do nothing when the definition already exists, so running
			// it again creates no duplicate.
			if (repos.Find("Description", MetadataDefinitionTypes.System) == null)
			{
				var metadata = new DbMetadataDefinition
				{
					MetadataDefinitionType = MetadataDefinitionTypes.System,
					MetadataType = MetadataTypes.String,
					Name = "Description"
				};
				repos.Create(metadata);
			}
		}
	}
}
