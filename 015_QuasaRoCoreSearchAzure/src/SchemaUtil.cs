/*
 * Returns the JSON index schema text for a search index schema version, read through ResourceUtil
 * from a string resource named per version relative to SchemaUtil. Each of the five schemas sits
 * in its own lazy holder, so a resource is read only when its version is first requested and the
 * text is reused afterwards. GetAssetSchema just picks the holder matching the requested version.
 */
namespace QuasaRo.Core.Search.Azure
{
	using System;

	using QuasaRo.Common.Lib.Reflection;
	using QuasaRo.Core.Common.Data;

	public static class SchemaUtil
	{
		/// <summary>
		/// Lazy&lt;T&gt; in its default mode runs each loader once even under concurrent first
		/// access; if a read throws, that exception is cached and rethrown on later accesses.
		/// </summary>
		private static readonly Lazy<string> AssetSchemaV20171111PreviewLazy = new Lazy<string>(() => ResourceUtil.ReadStringResource(typeof(SchemaUtil), "assetSchema.json"));
		private static readonly Lazy<string> AssetSchemaV20190506Lazy = new Lazy<string>(() => ResourceUtil.ReadStringResource(typeof(SchemaUtil), "assetSchema-2019-05-06.json"));
		private static readonly Lazy<string> AssetSchemaV20191219Lazy = new Lazy<string>(() => ResourceUtil.ReadStringResource(typeof(SchemaUtil), "assetSchema-2019-12-19.json"));
		private static readonly Lazy<string> AssetSchemaV20210311Lazy = new Lazy<string>(() => ResourceUtil.ReadStringResource(typeof(SchemaUtil), "assetSchema-2021-03-11.json"));
		private static readonly Lazy<string> AssetSchemaV20230111Lazy = new Lazy<string>(() => ResourceUtil.ReadStringResource(typeof(SchemaUtil), "assetSchema-2023-01-11.json"));

		public static string GetAssetSchema(SearchIndexSchemaVersions searchIndexSchemaVersion)
		{
			switch (searchIndexSchemaVersion)
			{
				case SearchIndexSchemaVersions.V20171111Preview:
					return AssetSchemaV20171111PreviewLazy.Value;
				case SearchIndexSchemaVersions.V20190506:
					return AssetSchemaV20190506Lazy.Value;
				case SearchIndexSchemaVersions.V20191219:
					return AssetSchemaV20191219Lazy.Value;
				case SearchIndexSchemaVersions.V20210311:
					return AssetSchemaV20210311Lazy.Value;
				case SearchIndexSchemaVersions.V20230111:
					return AssetSchemaV20230111Lazy.Value;
			}
			// Any enum value not matched above falls through and throws NotSupportedException
			// naming the value.
			throw new NotSupportedException($"Search index schema version {searchIndexSchemaVersion} is not currently supported");
		}
	}
}
