/*
 * Internal contract extending IMediaConversionService for converting one content reference into
 * another, looking up and registering converter types, resolving a converter by type id, building
 * media information lists per id for a FindContext, and creating or completing converted content
 * references. Of the three CreateConvertedContentReference overloads, the two taking a string
 * publish identifier are obsolete in favour of the one taking CorePublishInfo.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    internal interface IInnerMediaConversionService : IMediaConversionService, IServiceBase
    {
        MediaContent PerformConversion(DbMediaContentReference originalReference, DbMediaContentReference targetReference);

        DbMediaConverterType GetMediaConverterType(string mediaConverterType);

        void RegisterMediaConverterType(DbMediaConverterType mediaConverterType);

        /// <summary>
        /// Returns lists of Media grouped under int keys, built from the given FindContext.
        /// </summary>
        Dictionary<int, List<Media>> GetMediaInformationDictionary(FindContext context);

        [Obsolete("Use CreateConvertedContentReference(DbMediaVersion version, MediaFormatBase format, DbMediaContentReference originalReference, string publishIdentifier) instead")]
        DbMediaContentReference CreateConvertedContentReference(DbMediaItem mediaItem, MediaFormatBase format, DbMediaContentReference originalReference, string publishIdentifier);

        [Obsolete("Use CreateConvertedContentReference(DbMediaVersion version, MediaFormatBase format, DbMediaContentReference originalReference, PublishInfo publishInfo) instead")]
        DbMediaContentReference CreateConvertedContentReference(DbMediaVersion version, MediaFormatBase format, DbMediaContentReference originalReference, string publishIdentifier);

        DbMediaContentReference CreateConvertedContentReference(DbMediaVersion version, MediaFormatBase format,
            DbMediaContentReference originalReference, CorePublishInfo publishInfo);

        IMediaConverterBase GetMediaConverter(int mediaConverterTypeId);

        /// <summary>
        /// publishInfo is optional and defaults to null.
        /// </summary>
        void EnsureMediaInformation(DbMediaContentReference mediaContentReference, MediaFormatBase format, Media originalMediaInformation, CorePublishInfo publishInfo = null);
    }
}
