/*
 * Property attribute naming a metadata definition by name and type, or by id, plus title and
 * alt-text flags. CreateQuery turns these into a MetadataQuery filter for the descriptor factory.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Descriptors
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class MetadataAttribute : Attribute
	{
		/// <summary>
		/// Text is the type when none is given, including for the parameterless and id
		/// constructors.
		/// </summary>
		private MetadataDefinitionTypes _type = MetadataDefinitionTypes.Text;

		public string Name { get; set; }

		public MetadataDefinitionTypes Type
		{
			get => _type;
			set => _type = value;
		}

		public bool IsTitle { get; set; }

		/// <summary>
		/// When true, the specified Metadata-attribute defines an alt text
		/// </summary>
		public bool IsAltText { get; set; }

		public int Id { get; set; }

		public MetadataAttribute()
		{
		}
		public MetadataAttribute(string name, MetadataDefinitionTypes type = MetadataDefinitionTypes.Text)
		{
			Name = name;
			Type = type;
		}
		public MetadataAttribute(int id)
		{
			Id = id;
		}
		internal MetadataQuery CreateQuery()
		{
			return new MetadataQuery
			{
				Filter =
				{
					Name = Name,
					IsTitle = IsTitle,
					IsAltText = IsAltText,
					MetadataDefinitionType = Type,
					MetadataDefinitionId = Id != 0 ? Id : (int?)null
				}
			};
		}
	}
}
