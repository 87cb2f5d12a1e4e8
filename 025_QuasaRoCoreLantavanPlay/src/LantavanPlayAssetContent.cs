/*
 * Media content for a Lantavan Play asset. One constructor uses a given content source; the other
 * has no source and stores the storage value as JSON, or null when none is given.
 */
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayAssetContent : BinaryHttpMediaContent, ILantavanPlayContent
	{
		public LantavanPlayAssetContent(DbMediaContentReference reference, IMediaContentSource contentSource)
			: base(reference, contentSource)
		{
		}

		public LantavanPlayAssetContent(DbMediaContentReference reference, LantavanPlayStorageValue storageValue)
			: base(reference, null)
		{
			this.MediaStorageValue = storageValue?.ToJson();
		}
	}
}
