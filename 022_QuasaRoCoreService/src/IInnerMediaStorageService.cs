using System;
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Adds the registration of media storage types, used by the kernel, on top of the media
    /// storage service contract.
    /// </summary>
    internal interface IInnerMediaStorageService : IMediaStorageService, IServiceBase
    {
        /// <summary>
        /// Registers a storage type by its assembly-qualified type name and returns its id.
        /// </summary>
        int RegisterMediaStorageType(string storageType, int priority);
    }
}
