using EPiServer.Web.Hosting;
using EPiServer.Web.Hosting.Versioning;
using ImageStoreNET.Classes.Data;

namespace ImageStoreNET.Developer.Core
{
    /// <summary>
    /// Represents the file system presented by the QuasaRo file provider.
    /// </summary>
    public class IVFileSystem
    {
        private int _rootAlbum;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IVFileSystem()
        {
            
        }

        /// <summary>
        /// Retrieves the root directory
        /// </summary>
        /// <returns></returns>
        public IDirectoryHandler GetRootDirectory()
        {
            // _rootAlbum is never assigned in this class, so the root directory is always built
            // from 0.
            return new IVAlbumData(_rootAlbum);
        }
    }
}
