/*
 * Copies media files into a folder tree under RootPath and collects media files back out of it.
 * Store resolves the source and root paths to absolute form, creates any missing destination
 * folders and copies the file to RootPath plus the relative location. GetMedia walks the folder at
 * RootPath plus location recursively, gathering files whose extension is on the media list into
 * MediaFile objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.ContentTransfer.Common.Enviroment;

namespace QuasaRo.ContentTransfer.Common.Storage
{
    public class FileSystemMediaStorage : IMediaStorage, IBasicStorage
    {
        /// <summary>
        /// Matching uses the lowercased FileInfo.Extension, so "PHOTO.JPG" matches ".jpg", while
        /// files with no extension or an unlisted one are skipped.
        /// </summary>
        private static readonly string[] MediaExtensions = new string[] { ".jpg", ".jpeg", ".png", ".tif", ".gif", ".psd", ".pdf", ".eps" };
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof (FileSystemMediaStorage));

        public string RootPath { get; private set; }

        public FileSystemMediaStorage(string rootPath)
        {
            log.Info(string.Format("Setting rootpath to '{0}'", rootPath));
            this.RootPath = rootPath;
        }
        public void Store(IMedia data, string location)
        {
            string sourceFile = data.PhysicalPath;
            
            if (sourceFile == null)
            {
                log.Error("A dataobject is missing a physical path.");
                throw new ApplicationException("Parameter: data, has invalid data.");
            }

            if (string.IsNullOrEmpty(this.RootPath))
            {
                throw new ApplicationException("Parameter: location, has invalid data - it should be a string");
            }

            sourceFile = Path.GetFullPath(sourceFile);
            // This overwrites the property itself, so after the first Store a relative root stays
            // absolute for later GetMedia calls.
            this.RootPath = Path.GetFullPath(this.RootPath);

            FileInfo fi = new FileInfo(sourceFile);
            if (!fi.Exists)
            {
                log.Error("The source file, " + sourceFile + "' doesn't exist.");
                throw new ApplicationException("The source file doesn't exist.");
            }

            string destinationPath = Path.Combine(this.RootPath, location);
            // GetDirectoryName drops the file name so only the parent folders are created; Create
            // does nothing for folders that already exist.
            DirectoryInfo destFolder = new DirectoryInfo(Path.GetDirectoryName(destinationPath));

            destFolder.Create();
            // CopyTo without an overwrite flag throws an IOException when destinationPath already
            // holds a file.
            fi.CopyTo(destinationPath);

            log.Info("Media: '" + Path.GetFileName(sourceFile) + "' was stored as '" + destinationPath + "'.");
        }

        public IEnumerable<IMedia> GetMedia(string location, ref Exception lastException)
        {
            List<IMedia> media = new List<IMedia>();
            log.Info(string.Format("Extracting media @ root '{0}', location '{1}'", this.RootPath, location));

            // Trailing separators are trimmed and one is put back, so root "/r/" with location
            // "a/" gives "/r/a".
            string path = 
                RootPath.TrimEnd(PlatformIndependantConstants.DirectorySeparatorChar) 
                + PlatformIndependantConstants.DirectorySeparatorChar 
                + location.TrimEnd(PlatformIndependantConstants.DirectorySeparatorChar);

            log.Info(string.Format("Using path '{0}'", path));

            DirectoryInfo rootDirectory = new DirectoryInfo(path);
            List<DirectoryInfo> subDirectories = rootDirectory.EnumerateDirectories().ToList();
            media.AddRange(rootDirectory.EnumerateFiles()
                                .Where(f => MediaExtensions.Contains(f.Extension.ToLower()))
                                .Select(e => new MediaFile(e.FullName)));

            // The current folder's files come first, then each subfolder's results in enumeration
            // order, with location kept relative to RootPath.
            if (subDirectories.Any())
            {
                foreach (var directory in subDirectories)
                {
                    string subLocation = Path.Combine(location, directory.Name);
                    media.AddRange(this.GetMedia(subLocation, ref lastException));
                }
            }

            return media;
        }
    }
}
