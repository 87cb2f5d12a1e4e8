/*
 * Obsolete plugin contract for filling in media information, once for an original item from its
 * storage and metadata list, and once for a converted format built from the original's
 * information.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;

namespace QuasaRo.Core.Common.Analysers
{
  [Obsolete("Use IMediaInformationGenerator2 instead")]
  public interface IMediaInformationGenerator : ICorePlugin
  {
    void GenerateAndPopulateOriginalMediaInformation(DbMediaContentReference reference, IMediaStorage mediaStorage, IList<DbMetadata> dbMetadatas);
    void GenerateAndPopulateConvertedMediaInformation(DbMediaContentReference reference, Media originalInformation, IMediaConverter converter, IMediaFormat format);
  }
}
