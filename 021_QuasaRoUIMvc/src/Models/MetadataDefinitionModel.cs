/*
 * Display wrapper around a metadata definition that adds readable names for its type enums and can
 * turn back into a plain definition.
 */
using QuasaRo.Core.Common.Logging;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using QuasaRo.UI.Mvc.Util;
using System;
using System.Linq;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	public class MetadataDefinitionModel : MetadataDefinition
	{
        public MetadataDefinitionModel()
		{
		}

		public MetadataDefinitionModel(MetadataDefinition metadataDefinition) : base(metadataDefinition) { }

        public string MetadataTypeDisplayName
		{
			get { return EnumExtensions.GetName(MetadataType); }
		}

		public string MetadataDefinitionTypeDisplayName
		{
			get
			{
				try
				{

					// Produces text like "DefinitionTypeName (MetadataTypeName)".
					return EnumExtensions.GetName(MetadataDefinitionType) + " (" + MetadataType.GetName() + ")";
				}
				catch (Exception e)
				{
					// If either name lookup throws, a warning is logged and the raw enum text is
					// shown instead, so the view still renders.
					LogManager.GetLogger(typeof(MetadataDefinitionModel)).Warn($"Cannot get name from MetadataDefinitionType {MetadataDefinitionType}", e);
					return MetadataDefinitionType.ToString();
				}
			}
		}

		/// <summary>
		/// Builds a base MetadataDefinition through its constructor that takes an existing
		/// definition.
		/// </summary>
		public MetadataDefinition ToMetadataDefinition() => new MetadataDefinition(this);
	}
}
