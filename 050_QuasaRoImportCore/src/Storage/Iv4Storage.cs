/*
 * Uploads a local media file to a remote media store in chunks, places it in a vault, attaches
 * categories and metadata and saves it, skipping paths already listed in a local progress file.
 * Store runs the whole sequence: the upload yields a content token, the token is stored in a vault
 * to get a media item, the item's category and metadata lists are filled in memory, and one Save
 * call with matching option flags persists them. CreateMetadataFromList turns Name=Value strings
 * into metadata and expands placeholders through ProcessValue. The connection is opened once in
 * the constructor and shared by every call, and the default vault id is looked up lazily and
 * cached.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.ContentTransfer.Common.Storage;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Enviroment = QuasaRo.ContentTransfer.Common.Enviroment;

namespace QuasaRo.Import.Core.Storage
{
    public class Iv4Storage : IMediaStorage
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Iv4Storage));

        private readonly Iv4Connection _conn;

        /// <summary>
        /// Resolves the connection's vault name to an id on first read and caches it, so
        /// EnsureVault runs once per instance for the default vault.
        /// </summary>
        public int DefaultVaultId
        {
            get
            {
                if (!_defaultVaultId.HasValue)
                {
                    _defaultVaultId = _ivHelper.EnsureVault(Iv4Connection.VaultName);
                }

                return _defaultVaultId.Value;
            }
        }

        private readonly IVHelper _ivHelper;
        /// <summary>
        /// Null until DefaultVaultId is first read.
        /// </summary>
        private int? _defaultVaultId;

        public Iv4Storage(Iv4Connection connection)
        {
            _conn = connection;
            // The connection is opened before the helper is built, so the helper gets the client
            // of an open connection.
            _conn.Open();
            _ivHelper = new IVHelper(_conn.Client);
        }

        public void Store(IMedia media, string location)
        {
            var fileInfo = new FileInfo(media.PhysicalPath);
            var mediaFile = (MediaFile)media;

            // The progress file is a relative path, so it lives in the process's working directory
            // and lets a rerun skip files already stored.
            if (!File.Exists("processed_files.txt"))
            {
                File.CreateText("processed_files.txt").Close();
            }

            var text = File.ReadAllText("processed_files.txt");

            // The match is by substring of the whole file text, so a path contained in a longer
            // recorded path also counts as processed.
            if (text.Contains(mediaFile.PhysicalPath))
            {
                Log.Debug($"File '{fileInfo.Name}', has already been processed and will be skipped.");
                return;
            }

            Log.Info($"\nStoring media at '{mediaFile.PhysicalPath}'");

            string contentToken = null;

            // Upload file
            try
            {
                // 4 * 1024^2 = 4,194,304 bytes per chunk.
                var bufferSize = (int)(4 * Math.Pow(1024, 2));
                var buffer = new byte[bufferSize];
                var bytesRead = 0;

                using (var fileStream = fileInfo.OpenRead())
                {
                    int read;
                    do
                    {
                        Thread.Sleep(150); // Sleep to make the progressbar work, remove this for optimization

                        read = fileStream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }

                        Thread.Sleep(150); // Sleep to make the progressbar work, remove this for optimization

                        // The stream covers only the first read bytes, so leftover bytes from a
                        // previous chunk are never sent.
                        using (var dataStream = new MemoryStream(buffer, 0, read))
                        {
                            // The first call passes a null token, and each later call passes the
                            // token returned by the previous one, chaining the chunks into one
                            // upload.
                            contentToken = _conn.UploadService.UploadFileContent(dataStream, contentToken);
                            bytesRead += read;
                        }
                    } while (read >= buffer.Length);
                }

                // An empty file reads zero bytes on the first pass, so no chunk is sent and this
                // throws.
                if (contentToken == null)
                {
                    throw new ApplicationException("File was not uploaded.");
                }

                Log.Info($"\nUpload done! ({contentToken} - {bytesRead} bytes)");
            }
            catch (Exception e)
            {
                Log.Error("Error uploading file '" + fileInfo.Name + "'", e);
                throw;
            }

            // Store file on server
            var vaultId = 0;
            MediaItem mediaItem = null;
            try
            {
                // A named vault is resolved on every call; only the default vault id is cached.
                if (!String.IsNullOrEmpty(mediaFile.Vault))
                {
                    vaultId = _ivHelper.EnsureVault(mediaFile.Vault);
                }
                else
                {
                    vaultId = DefaultVaultId;
                }

                mediaItem = _conn.MediaContentService.StoreContentInVault(contentToken, fileInfo.Name, mediaFile.ContentType, vaultId);
            }
            catch (Exception e)
            {
                Log.Error($"Error storing file '{fileInfo.Name}' in vault {vaultId}", e);
                throw;
            }

            // Ensures the list exists before the category steps below call AddRange on it.
            if (mediaItem.Categories == null)
            {
                mediaItem.Categories = new List<Category>();
            }

            // Create categories
            try
            {
                if (mediaFile.Categories != null && mediaFile.Categories.Any())
                {
                    // Logs only the text after the last backslash; with no backslash, LastIndexOf
                    // gives -1 and the whole path is logged.
                    Log.Info($"\nAdding categories for '{mediaFile.PhysicalPath.Substring(mediaFile.PhysicalPath.LastIndexOf('\\') + 1)}'");
                    mediaItem.Categories.AddRange(_ivHelper.CategoryHelper.GetOrCreateCategoriesFromList(mediaFile.Categories, '/'));
                }
                // Otherwise, the directory structure defines the category
                else if (!String.IsNullOrEmpty(location))
                {
                    // With no category list, the location is split on the directory separator, so
                    // nested folders become nested categories.
                    mediaItem.Categories.AddRange(_ivHelper.CategoryHelper.GetOrCreateCategoriesFromList(new List<string>() { location }, Enviroment.PlatformIndependantConstants.DirectorySeparatorChar));
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error adding categories to mediaItem '{mediaItem.Id}'", e);
                throw;
            }

            // Create metadata
            try
            {
                if (mediaFile.Metadata != null)
                {
                    if (mediaItem.Metadata == null)
                    {
                        mediaItem.Metadata = new List<Metadata>();
                    }

                    Log.Info($"\nAdding metadata for '{mediaFile.PhysicalPath.Substring(mediaFile.PhysicalPath.LastIndexOf('\\') + 1)}'");

                    IList<Metadata> list = CreateMetadataFromList(mediaFile);
                    // CreateMetadataFromList returns null when the file has no metadata entries,
                    // so this check avoids adding a null list.
                    if (list != null && list.Count > 0)
                    {
                        mediaItem.Metadata.AddRange(list);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error adding metadata to mediaItem '{mediaItem.Id}'", e);
                throw;
            }

            // Save media item
            try
            {
                var saveOptions = MediaServiceSaveOptions.StoreMedia; // This is required because this is when the file is actually saved

                // If we have categories, from the list or the directory structure, also save those
                if (mediaFile.Categories != null || !String.IsNullOrEmpty(location))
                {
                    saveOptions |= MediaServiceSaveOptions.Categories;
                }

                // If we have metadata, also save those
                if (mediaFile.Metadata != null)
                {
                    saveOptions |= MediaServiceSaveOptions.Metadata;
                }

                // This is for optimization, to not spam the server
                Thread.Sleep(150); // Sleep to make the progressbar work, remove this for optimization

                _conn.MediaService.Save(new[] { mediaItem }, saveOptions);

                // This is for optimization, to not spam the server
                Thread.Sleep(150); // Sleep to make the progressbar work, remove this for optimization
                // End optimization
            }
            catch (Exception e)
            {
                Log.Error($"Error saving mediaItem '{mediaItem.Id}'", e);
                throw;
            }

            // Reached only after upload, storage, categories, metadata and save all succeed,
            // because each catch rethrows; a file that fails is retried on the next run.
            File.AppendAllLines("processed_files.txt", new[] { mediaFile.PhysicalPath });
            // Aggregate joins the names with ", ", and the Any checks keep it from running on an
            // empty sequence, where it would throw.
            Log.Info($"\nMediaItem '{fileInfo.Name}', Id: {mediaItem.Id}, was sucessfully stored with categories: '{(mediaItem.Categories != null && mediaItem.Categories.Any() ? mediaItem.Categories.Select(c => c.Name).Aggregate((ack, n) => ack + ", " + n) : "")}' and metadata '{(mediaItem.Metadata != null && mediaItem.Metadata.Any() ? mediaItem.Metadata.Select(m => m.Name + " (" + m.Value + ")").Aggregate((ack, n) => ack + ", " + n) : "")}'");
        }

        public IEnumerable<IMedia> GetMedia(string location, ref Exception lastException)
        {
            throw new NotImplementedException();
        }

        private IList<Metadata> CreateMetadataFromList(MediaFile media)
        {
            if (!media.Metadata.Any())
            {
                return null;
            }

            // Entries that differ only in letter case are reduced to the first one, and empty
            // entries are dropped.
            var metadataList = media.Metadata
                .DistinctBy(m => m.ToLower())
                .Where(m => !string.IsNullOrEmpty(m));

            var dict = new Dictionary<string, object>();

            foreach (var metadata in metadataList)
            {
                var metadataSplit = metadata
                    .Split(new[] { '=' })
                    .Select(m => m.Trim())
                    .ToList();

                // Splitting on '=' must give exactly two parts, so "a=b=c" and a bare "a" are both
                // skipped with a warning.
                if (metadataSplit.Count != 2)
                {
                    Log.Warn($"\tMetadata should be on format Name=Value. Failed to parse: '{metadata}', skipping.");
                    continue;
                }

                var name = metadataSplit[0];
                var value = ProcessValue(metadataSplit[1], media);

                // Two entries with the same name and different values, such as "Title=a" and
                // "Title=b", make Add throw, and Store logs and rethrows that.
                dict.Add(name, value);
            }

            return _ivHelper.CreateMetadataList(dict);
        }

        private string ProcessValue(string input, MediaFile media)
        {
            var result = input;
            // Group 1 is greedy, so with several placeholders only the last is matched:
            // "${a}-${user}" gives prefix "${a}-", key "user" and an empty suffix.
            var match = Regex.Match(input, @"^(.*)\$\{(\w+)\}(.*)$");

            if (match.Success)
            {
                // Keys are compared in lower case, so "${RelativePath}" and "${relativepath}"
                // behave the same.
                switch (match.Groups[2].Value.ToLower())
                {
                    case "absolutepath":
                        result = media.PhysicalPath;
                        break;
                    case "relativepath":
                        result = media.RelativePath;
                        break;
                    case "toolspec":
                        AssemblyName name = Assembly.GetEntryAssembly().GetName();
                        // Produces the entry assembly's name and version separated by a space.
                        result = string.Format("{0} {1}", name.Name, name.Version);
                        break;
                    case "user":
                        // This is System.Environment, not the Enviroment alias imported at the
                        // top.
                        result = Environment.UserName;
                        break;
                    default:
                        break;
                }
            }

            // Without a match all groups are empty strings, so the input comes back unchanged;
            // "Path: ${relativepath} end" becomes "Path: " + RelativePath + " end".
            return match.Groups[1].Value + result + match.Groups[3].Value;
        }
    }
}
