using System;
using System.IO;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.ContentTransfer.Common.Storage;
using QuasaRo.Import.Core.Storage;
using log4net;

namespace QuasaRo.Import.Core
{
    /// <summary>
    /// Stores every media file the media storage lists in QuasaRo through the connection. A file
    /// that fails is logged and the import goes on with the next one.
    /// </summary>
    public class QuasaRoMediaImporter : QuasaRoImporterBase<Iv4Connection>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(QuasaRoMediaImporter));

        public override Iv4Connection connection { get; set; }

        public override void Import(IMediaDataStorage dataStorage, IMediaStorage mediaStorage)
        {
            var target = new Iv4Storage(connection);

            Exception lastException = null;
            var media = mediaStorage.GetMedia("", ref lastException);
            if (lastException != null)
                Log.Warn("Reading the media list: " + lastException.Message);

            int stored = 0, failed = 0;
            foreach (var item in media)
            {
                // a file given by a relative path lands in the categories of its folders when it names none
                var relativePath = (item as MediaFile)?.RelativePath;
                var location = string.IsNullOrEmpty(relativePath) ? null : Path.GetDirectoryName(relativePath);
                try
                {
                    target.Store(item, location);
                    stored++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Error("Could not import '" + item.PhysicalPath + "': " + e.Message);
                }
            }
            Log.Info("Import done: " + stored + " media stored, " + failed + " failed.");
        }
    }
}
