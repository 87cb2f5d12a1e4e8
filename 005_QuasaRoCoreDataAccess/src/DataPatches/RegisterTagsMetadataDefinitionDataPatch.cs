/*
 * Registers a system metadata definition of string type named "Tags" only if the repository has
 * none, so the patch can run again without creating a duplicate.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class RegisterTagsMetadataDefinitionDataPatch : IDataPatch
	{
		public int Version
		{
			get { return 58; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			var repos = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>();
			if (repos.Find("Tags", MetadataDefinitionTypes.System) == null)
			{
				var metadata = new DbMetadataDefinition
				{
					MetadataDefinitionType = MetadataDefinitionTypes.System,
					MetadataType = MetadataTypes.String,
					Name = "Tags"
				};
				repos.Create(metadata);
			}
		}
	}
}
