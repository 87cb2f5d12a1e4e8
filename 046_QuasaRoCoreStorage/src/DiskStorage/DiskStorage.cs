/*
 * Stores media content as files under one configured folder. Each file's name comes from the JSON
 * StorageData in the reference's MediaStorageValue, or, when that is absent, from the reference id
 * plus name. StoreMedia assigns that name and writes the bytes. ReadMediaContent opens the file
 * and wraps a byte range of it as streamed content. RemoveMediaContent deletes the file. Init must
 * be called first, because a read that falls back to a prefix search updates the reference through
 * the service factory it supplies.
 */
using System;
using System.Configuration;
using System.IO;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Storage.Data;
using QuasaRo.Core.Util;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Core.Storage.DiskStorage
{
    public class DiskStorage : IMediaStorage, ICorePlugin
    {
        public const string SavePathConfigurationName = "DiskStorage_SavePath";

        public DiskStorage()
        {
        }

        private string _savePath;

        /// <summary>
        /// Resolved lazily on first use, relative to the application base directory when not
        /// rooted. The folder must already exist. The value is cached only after validation passes,
        /// so a bad setting throws again on every access, including from ToString.
        /// </summary>
        private string SavePath
        {
            get
            {
                if (_savePath == null)
                {
                    var savePath = CoreConfigurationSection.Instance.AppSettings[SavePathConfigurationName];

                    if (string.IsNullOrEmpty(savePath))
                    {
                        throw new ConfigurationErrorsException(
                            $"Missing configuration: {nameof(DiskStorage)} needs configuration value for quasaRo.core/appSettings/add[@key='{SavePathConfigurationName}']");
                    }

                    if (!Path.IsPathRooted(savePath))
                    {
                        savePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, savePath);
                    }

                    if (!Directory.Exists(savePath))
                    {
                        throw new ConfigurationErrorsException("The configured " + SavePathConfigurationName + " (" + savePath + ") doesn't exist.");
                    }

                    _savePath = savePath;
                }

                return _savePath;
            }
        }

        private IServiceFactory _serviceFactory;

        public void Init(IServiceFactory serviceFactory)
        {
            _serviceFactory = serviceFactory;
        }

        public MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (parameters.RequestFormat == MediaContentRequestFormat.UriWithSasToken)
            {
                // Link requests are not served here (a file has no shared-access URL); callers get null.
                return null;
            }

            string filename = GetFilename(reference);
            Stream stream = null;
            LocalStream ls = null;
            // The expected file is missing, so look for a single file whose name starts with the
            // reference id. When exactly one is found, its name is written back as RelativePath so
            // that later calls to GetFilename find it directly.
            if (!File.Exists(filename))
            {
                var paths = Directory.GetFiles(this.SavePath, reference.MediaContentReferenceId + "*.*");
                if (paths.Length == 0)
                {
                    throw new FileNotFoundException("Cannot open file for reading. File is not found", filename);
                }
                else if (paths.Length > 1)
                {
                    throw new FileNotFoundException("Cannot open file for reading. File is not found and multiple files matches the prefix", filename);
                }
                else
                {
                    filename = paths[0];
                    var cs = _serviceFactory.GetService<IMediaContentService>();
                    var dbReference = cs.GetDbMediaContentReference(reference.MediaContentReferenceId);
                    // Any other fields already stored in the reference's JSON are kept; only
                    // RelativePath is replaced.
                    var sd = StorageData.Parse(dbReference.MediaStorageValue) ?? new StorageData();
                    sd.RelativePath = Path.GetFileName(filename);
                    dbReference.MediaStorageValue = sd.ToJson();
                    cs.UpdateReference(dbReference);
                }
            }


            try
            {
                ls = LocalStream.OpenRead(filename, nameof(DiskStorage));

                var totalLength = ls.Length;
                // A requested length of zero is treated as reading to the end: the partial stream
                // is given the full file length as its length.
                var range = new Range(parameters.Offset, parameters.Length)
                    .ValidateRange(totalLength);
                stream = new PartialStream(ls, range.Offset, range.Length == 0 ? totalLength : range.Length);

                var src = new StreamedMediaContentSource(stream)
                {
                    Offset = range.Offset,
                    TotalLength = totalLength
                };

                return new BinaryHttpMediaContent(reference, src);
            }
            catch
            {
                stream?.Dispose();
                ls?.Dispose();

                throw;
            }
        }

        public void RemoveMediaContent(DbMediaContentReference reference)
        {
            File.Delete(GetFilename(reference));
        }

        public bool CanStoreMedia(MediaContent content)
        {
            return content is BinaryHttpMediaContent;
        }

        public bool CanDeleteContent()
        {
            return true;
        }

        /// <summary>
        /// Throws InvalidCastException unless the content is BinaryHttpMediaContent, which is what
        /// CanStoreMedia checks.
        /// </summary>
        public void StoreMedia(MediaContent content)
        {
            var c = (BinaryHttpMediaContent) content;

            var filename = AssignFilename(c);

            if (File.Exists(filename))
            {
                // Only inside the job with id StoreMediaJob is an existing file compared with the
                // new content. Everywhere else it is logged and overwritten.
                bool replaceNonIdenticalFile = Context<ScheduledJobState>.CurrentInstanceOrDefault(null)?.JobId?.Equals("StoreMediaJob") == true;
                
                if (replaceNonIdenticalFile)
                {
                    using (var stream = c.ContentSource.GetStream())
                    {
                        var comparison = AreContentEqual(filename, stream);
                        if (comparison == 0)
                        {
                            return;
                        }

                        // AreContentEqual returns 1 when the files differ and the existing file is
                        // at least as long as the new one. For example, an existing 120-byte file
                        // with new 100-byte content throws, while an existing 100-byte file with
                        // new 120-byte content gives -1 and is replaced.
                        if (comparison > 0)
                        {
                            throw new QuasaRoCoreException($"Cannot store media, file '{filename}' already with different content exists.");
                        }
                    }
                }
                else
                {
                    LogManager.GetLogger(typeof(DiskStorage)).Info($"The file, '{filename}', already exists but will be replaced!");
                }

                File.Delete(filename);
            }

            // The existing file was deleted above, so OpenOrCreate always starts from an empty
            // file here.
            using (var ss = new Win32Stream(filename, FileAccess.Write, FileMode.OpenOrCreate))
            {
                c.ContentSource.WriteToStream(ss);
            }
        }

        /// <summary>
        /// Returns 0 when CompareStreams reports equal content. Otherwise it returns -1 if the file
        /// on disk is shorter than the new stream, and 1 if not.
        /// </summary>
        private int AreContentEqual(string filename, Stream newStream)
        {
            using (var fs = File.OpenRead(filename))
            {
                if (fs.CompareStreams(newStream)) return 0;

                return fs.Length < newStream.Length ? -1 : 1;
            }
        }

        /// <summary>
        /// Records the generated name as the reference's RelativePath before resolving it, so that
        /// GetFilename resolves to this same name on later calls.
        /// </summary>
        internal string AssignFilename(MediaContentBase content)
        {
            var filename = this.MakeValidFilename(content);
            var sd = new StorageData
            {
                RelativePath = filename
            };
            content.MediaStorageValue = sd.ToJson();
            return GetFilename(content);
        }

        /// <summary>
        /// When the stored value is not a JSON object, the name is derived from the reference id
        /// and name instead. The result is always combined with SavePath.
        /// </summary>
        internal string GetFilename(MediaContentBase contentBase)
        {
            var data = StorageData.Parse(contentBase.MediaStorageValue);
            var filename = data == null
                ? this.MakeValidFilename(contentBase)
                : data.RelativePath;

            return System.IO.Path.Combine(this.SavePath, filename);
        }

        private string MakeValidFilename(MediaContentBase contentBase)
        {
            // The reference id and name are joined with no separator, e.g. id abc and name x.jpg
            // give abcx.jpg, before MakeValidFileName sanitises the result.
            return IVStringUtil.MakeValidFileName(contentBase.MediaContentReferenceId + contentBase.Name);
        }

        public QuasaRo.Common.Data.StorageLicenseAgreement GetLicenseAgreement()
        {
            return null;
        }

        public bool CanReadBinaryContent()
        {
            return true;
        }

        /// <summary>
        /// DeleteContent and ReadContent are reported as supported; every other feature returns
        /// false.
        /// </summary>
        public bool SupportsFeature(MediaStorageFeature feature)
        {
            switch (feature)
            {
                case MediaStorageFeature.DeleteContent:
                    return CanDeleteContent();

                case MediaStorageFeature.ReadContent:
                    return CanReadBinaryContent();

                default:
                    return false;
            };
        }

        public override string ToString()
        {
            return this.SavePath ?? "";
        }
    }
}
