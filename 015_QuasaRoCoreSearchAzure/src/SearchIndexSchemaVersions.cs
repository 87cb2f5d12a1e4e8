/*
 * Lists the index schema versions reported through SearchIndexSchemaVersion.
 */
namespace QuasaRo.Core.Search.Azure
{
    public enum SearchIndexSchemaVersions
    {
        V20171111Preview,
        V20190506,
        V20191219,
        V20210311,
        V20230111,
    }
}
