using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Export.Core.Presets
{
	public enum ExportType
	{
		MediaItem,
		MediaFile
	}

	/// <summary>
	/// Which metadata columns a sheet carries and what an export writes. A new document has one
	/// column taking every user metadata definition.
	/// </summary>
	public class PresetDocumentV1
	{
		public ExportType ExportType { get; set; }

		public MetadataSettings MetadataSettings { get; set; } = new MetadataSettings();
	}

	public class MetadataSettings
	{
		public List<MetadataColumn> Columns { get; set; } = new List<MetadataColumn>
		{
			new MetadataColumn { Name = "*", MetadataType = MetadataDefinitionTypes.User }
		};
	}

	/// <summary>
	/// Name "*" takes every definition of MetadataType.
	/// </summary>
	public class MetadataColumn
	{
		public string Name { get; set; }

		public MetadataDefinitionTypes MetadataType { get; set; }
	}
}
