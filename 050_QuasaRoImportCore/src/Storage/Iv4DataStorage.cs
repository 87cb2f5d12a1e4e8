/*
 * Implements IMediaDataStorage with a Store method that throws NotImplementedException on every
 * call.
 */
using QuasaRo.ContentTransfer.Common.Storage;
using System;

namespace QuasaRo.Import.Core.Storage
{
    public class Iv4DataStorage : IMediaDataStorage
    {
        public void Store(IMediaData media, string location)
        {
            throw new NotImplementedException();
        }
    }
}
