/*
 * Database entity describing a metadata field. It holds a name, a description, read-only and
 * multilingual flags, and a value type and definition type stored as integer ids with enum views
 * over them. Besides copy constructors from the data object and from another entity, it creates an
 * empty DbMetadata subclass matching its MetadataType. It also checks that a given DbMetadata is
 * of that subclass, and converts back to MetadataDefinition.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Exceptions;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMetadataDefinition
    {
        public DbMetadataDefinition()
        {}

        /// <summary>
        /// The two type ids are set through the enum properties, which store the cast integers.
        /// </summary>
        public DbMetadataDefinition(MetadataDefinition definition)
        {
            MetadataDefinitionId = definition.Id;
            Name = definition.Name;
            Description = definition.Description;
            MetadataDefinitionType = definition.MetadataDefinitionType;
            MetadataType = definition.MetadataType;
            IsReadOnly = definition.IsReadOnly;
            IsMultilingual = definition.IsMultilingual;
            SymbolKey = definition.SymbolKey;
        }

        /// <summary>
        /// Field-by-field copy. Every member is a value type or a string, so the copy shares no
        /// mutable state with its source.
        /// </summary>
        public DbMetadataDefinition(DbMetadataDefinition definition)
        {
            MetadataDefinitionId = definition.MetadataDefinitionId;
            Name = definition.Name;
            Description = definition.Description;
            MetadataDefinitionType = definition.MetadataDefinitionType;
            MetadataType = definition.MetadataType;
            IsReadOnly = definition.IsReadOnly;
            IsMultilingual = definition.IsMultilingual;
            SymbolKey = definition.SymbolKey;
        }

        public int MetadataDefinitionId { get; set; }
        public int MetadataDefinitionTypeId { get; set; }
        /// <summary>
        /// Enum view over the stored integer. An id with no matching member still casts without
        /// error and prints as a number.
        /// </summary>
        public MetadataDefinitionTypes MetadataDefinitionType
        {
            get { return (MetadataDefinitionTypes) MetadataDefinitionTypeId; }
            set { MetadataDefinitionTypeId = (int) value; }
        }
        public int MetadataTypeId { get; set; }

        public MetadataTypes MetadataType
        {
            get { return (MetadataTypes) MetadataTypeId; }
            set { MetadataTypeId = (int) value; }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsMultilingual { get; set; }
        public string SymbolKey { get; set; }

        public override string ToString()
        {
            // An undefined definition type id prints as its number inside the parentheses.
            return Name + " (" + MetadataDefinitionType + ")";
        }

        /// <summary>
        /// Returns an empty instance with only MetadataDefinitionId set. Value, LanguageId and the
        /// definition and language objects stay at their defaults.
        /// </summary>
        public DbMetadata CreateMetadataInstance()
        {
            DbMetadata dbMetadata;
            switch (MetadataType)
            {
                case MetadataTypes.String:
                    dbMetadata = new DbMetadataString();
                    break;
                case MetadataTypes.LongString:
                    dbMetadata = new DbMetadataLongString();
                    break;
                case MetadataTypes.Boolean:
                    dbMetadata = new DbMetadataBoolean();
                    break;
                case MetadataTypes.DateTime:
                    dbMetadata = new DbMetadataDateTime();
                    break;
                case MetadataTypes.Decimal:
                    dbMetadata = new DbMetadataDecimal();
                    break;
                case MetadataTypes.Integer:
                    dbMetadata = new DbMetadataInteger();
                    break;
                // Any MetadataType without a case here, including undefined numbers, throws
                // NotImplementedException.
                default:
                    throw new NotImplementedException("Concrete type of MetadataType " + MetadataType + " is not implemented");
            }
            dbMetadata.MetadataDefinitionId = MetadataDefinitionId;
            return dbMetadata;
        }

        /// <summary>
        /// Throws MalformedMetadataException when the instance's class does not match MetadataType.
        /// It covers the same six types as CreateMetadataInstance, so a type added to one switch
        /// must also be added to the other.
        /// </summary>
        public void ValidateMetadataType(DbMetadata dbMetadata)
        {
            if (dbMetadata == null)
                throw new ArgumentNullException("dbMetadata");

            switch (MetadataType)
            {
                case MetadataTypes.String:
                    // The check uses is, so a subclass of the expected class also passes.
                    if (!(dbMetadata is DbMetadataString))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;
                case MetadataTypes.LongString:
                    if (!(dbMetadata is DbMetadataLongString))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;
                
                case MetadataTypes.Decimal:
                    if (!(dbMetadata is DbMetadataDecimal))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;
                
                case MetadataTypes.DateTime:
                    if (!(dbMetadata is DbMetadataDateTime))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;

                case MetadataTypes.Integer:
                    if (!(dbMetadata is DbMetadataInteger))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;
                
                case MetadataTypes.Boolean:
                    if (!(dbMetadata is DbMetadataBoolean))
                        throw new MalformedMetadataException(string.Format("Wrong type for the supplied DbMetadata. Should be a {0} but was a {1}", MetadataType, dbMetadata.GetType()));
                    break;
                default:
                    // An unsupported type throws before any class comparison is made.
                    throw new NotImplementedException("The DbMetadata type " + MetadataType + " is not supported");
            }
        }

        /// <summary>
        /// The enum properties carry the stored type ids across unchanged.
        /// </summary>
        public MetadataDefinition ToMetadataDefinition()
        {
            return new MetadataDefinition
            {
                Id = MetadataDefinitionId,
                Name = Name,
                Description = Description,
                MetadataDefinitionType = MetadataDefinitionType,
                MetadataType = MetadataType,
                IsMultilingual = IsMultilingual,
                IsReadOnly = IsReadOnly,
                SymbolKey = SymbolKey
            };
        }
    }
}
