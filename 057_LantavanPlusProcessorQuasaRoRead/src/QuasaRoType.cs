/*
 * Item kinds numbered from 1; the default value 0 names no member.
 */
namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

public enum QuasaRoType
{
    Asset = 1,
    Vault = 2,
    Category = 3,
    MetadataDefinition = 4
}
