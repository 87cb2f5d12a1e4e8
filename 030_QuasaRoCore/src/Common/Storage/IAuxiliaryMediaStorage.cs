/*
 * Extends media storage with auxiliary content tied to a media reference: store it, list its info
 * given a base URI, or delete it by key.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Storage
{
    public interface IAuxiliaryMediaStorage : IMediaStorage, ICorePlugin
    {
        void StoreAuxiliaryContent(DbMediaContentReference reference, AuxiliaryContent content);

        IList<AuxiliaryContentInfo> ListAuxiliaryContent(DbMediaContentReference reference, Uri urlBase);

        void DeleteAuxiliaryContent(DbMediaContentReference reference, string key);
    }
}
