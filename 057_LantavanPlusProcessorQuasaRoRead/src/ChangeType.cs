/*
 * Change kinds numbered from 1; the default value 0 names no member.
 */
namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

public enum ChangeType
{
    Create = 1,
    Update = 2,
    Delete = 3,
    IndexAll = 4
}
