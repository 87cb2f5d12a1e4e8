/*
 * Describes a media file by its physical path, set once by the constructor, plus a settable
 * relative path, vault, metadata and categories. It implements IMedia through PhysicalPath and
 * derives a MIME type from the path's extension. ToString returns the physical path.
 */
using System.Collections.Generic;
using System.IO;
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
    public class MediaFile : IMedia
    {
        public string PhysicalPath { get; private set; }

        public string RelativePath { get; set; }
        public string ContentType
        {
            get
            {
                // The match is case-sensitive, so ".JPG", ".jpeg" and a missing extension all fall
                // to "application/octet-stream".
                switch (Path.GetExtension(PhysicalPath))
                {
                    case ".gif":
                        return "image/gif";
                    case ".jpg":
                        return "image/jpg";
                    case ".png":
                        return "image/png";
                    case ".tif":
                        return "image/tif";
                    default:
                        return "application/octet-stream";
                }
            }
        }

        public MediaFile(string path)
        {
            PhysicalPath = path;
        }

        public override string ToString()
        {
            return PhysicalPath;
        }

        public string Vault { get; set; }

        public IList<string> Metadata { get; set; }

        public IList<string> Categories { get; set; }
    }
}
