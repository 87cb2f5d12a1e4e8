/*
 * Stores uploads as files in one configured local folder, and the generated file name serves as
 * the UploadContentId. Create writes a new file and Append extends it. Exists and Read look it up,
 * and Delete removes it, each by joining the id to the folder path. Whether storage has taken over
 * an upload is kept only as the file's ReadOnly attribute: the Set methods write it, the Is/Get
 * methods read it, and Delete clears it first. RemoveOrphanedUploadsAsync removes old files in the
 * background but keeps those still listed as pending.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Windows
{
public class UploadWindows : IUpload
{
    private string _uploadFolder;
    static readonly ILog Log = LogManager.GetLogger(typeof(UploadWindows));

    public static string GetUploadFolder(bool ensureExists = true)
    {
        return IOUtil.GetFolderPath(CoreConfigurationSection.Instance.UploadFolder, ensureExists);
    }

    /// <summary>
    /// Resolves the folder on first use and caches it, so later configuration changes are not seen.
    /// It throws ConfigurationErrorsException when no folder is configured, and it creates the
    /// folder because GetUploadFolder defaults ensureExists to true.
    /// </summary>
    private string UploadFolder
    {
        get
        {
            if (_uploadFolder == null)
            {
                if (string.IsNullOrEmpty(CoreConfigurationSection.Instance.UploadFolder))
                {
                    throw new ConfigurationErrorsException("No upload folder has been configured");
                }
                _uploadFolder = GetUploadFolder();
            }
            return _uploadFolder;
        }
    }

    public UploadContentId Create(Stream content)
    {
        var file = IOUtil.GetNewUniqueFileInfo(UploadFolder, 20, String.Empty);

        // CreateNew makes the open fail rather than overwrite if a file with the generated name
        // already exists.
        using (var fs = file.Open(FileMode.CreateNew, FileAccess.Write))
        {
            IOUtil.CopyStream(content, fs);
        }

        // Only the bare file name becomes the id; every other member rebuilds the full path from
        // it and UploadFolder.
        return new UploadContentId(file.Name);
    }

    public UploadContentId CreateFromBlobStorage(Uri uri)
    {
        // Always throws, because this file-based store has no blob-storage source.
        throw new NotImplementedException("Only supported on Azure");
    }

    public void Append(Stream content, UploadContentId uploadFileId)
    {
        var file = new FileInfo(Path.Combine(UploadFolder, uploadFileId.ToString()));
        // Append only extends an upload made earlier by Create; FileMode.Append then writes after
        // the existing bytes.
        if (!file.Exists)
        {
            throw new ApplicationException("Appending to an existing file but file is missing. File: " + file.FullName);
        }
        using (var fs = file.Open(FileMode.Append, FileAccess.Write))
        {
            IOUtil.CopyStream(content, fs);
        }
    }

    public bool Exists(UploadContentId uploadContentId)
    {
        string filename = uploadContentId.ToString();
        var screened = Path.Combine(UploadFolder, filename);
        // Invalid characters in the folder or the id make Exists report false with a warning
        // instead of throwing.
        if (Path.GetInvalidPathChars().Any(x => UploadFolder.Contains(x)))
        {
            Log.Warn("The path " + UploadFolder + " contains invalid characters.");
            return false;
        }

        if (Path.GetInvalidFileNameChars().Any(x => filename.Contains(x)))
        {
            Log.Warn("The MediaStorageValue " + filename + " contains invalid characters.");
            return false;
        }

        return File.Exists(screened);
    }

    public IMediaContentSource Read(UploadContentId uploadContentId, string mediaContentReferenceId, string distinguisher, MediaContentRequestFormat requestFormat)
    {
        return new LocalFileStreamMediaContentSource(Path.Combine(UploadFolder, uploadContentId.ToString()), distinguisher);
    }

    /// <summary>
    /// The ReadOnly attribute is used as the only marker that storage has taken over the upload (Mono on Linux keeps it,
    /// as the file's write permission, but drops Temporary).
    /// </summary>
    public bool IsHandledByStorage(UploadContentId uploadContentId)
    {
        return File.GetAttributes(Path.Combine(UploadFolder, uploadContentId.ToString())).HasFlag(FileAttributes.ReadOnly);
    }

    public void Delete(UploadContentId uploadContentId)
    {
        var filename = Path.Combine(UploadFolder, uploadContentId.ToString());
        try
        {
            // The ReadOnly marker set by SetIsHandledByStorage would block File.Delete, so
            // attributes are reset first. Only IOException is caught and logged; other exceptions
            // reach the caller.
            File.SetAttributes(filename, FileAttributes.Normal);
            File.Delete(filename);
        }
        catch (IOException ex)
        {
            Log.Error("Could not delete file " + filename, ex);
        }
    }

    public void SetIsHandledByStorage(UploadContentId uploadContentId, bool isHandledByStorage = true)
    {
        var filename = Path.Combine(UploadFolder, uploadContentId.ToString());
        // Both values replace all of the file's attributes, not only the ReadOnly flag.
        File.SetAttributes(filename, isHandledByStorage ? FileAttributes.ReadOnly : FileAttributes.Normal);
    }

    public StorageUploadHandleTypes GetStorageUploadHandleType(UploadContentId uploadContentId)
    {
        // The single ReadOnly flag can only express None or All; no partial handle type is stored.
        if (!IsHandledByStorage(uploadContentId))
        {
            return StorageUploadHandleTypes.None;
        }
        return StorageUploadHandleTypes.All;
    }

    public void SetStorageUploadHandleType(UploadContentId uploadContentId, StorageUploadHandleTypes storageUploadHandleType)
    {
        // Any value other than None, even a partial one, marks the file as fully handled.
        var isHandledByStorage = storageUploadHandleType != StorageUploadHandleTypes.None;
        SetIsHandledByStorage(uploadContentId, isHandledByStorage);
    }

    /// <summary>
    /// Has no effect for this file-based store.
    /// </summary>
    public void UploadRegisteredAsMediaContent(UploadContentId uploadContentId, string mediaContentReferenceId)
    {
    }

    public async System.Threading.Tasks.Task RemoveOrphanedUploadsAsync(System.DateTime deadline, System.Collections.Generic.List<UploadContentId> pendingUploads, ICancellationToken cancellationToken)
    {
        await System.Threading.Tasks.Task.Run(() =>
        {
            // The null search pattern means every file older than the deadline is considered. The
            // predicate returns a reason for ids still pending: for example, an old file "abc"
            // with "abc" pending is logged and kept, while an old file not in the list is deleted.
            DirectoryUtil.CleanUpDirectory(cancellationToken, new DirectoryInfo(UploadFolder), null, deadline, info =>
            {
                    if (pendingUploads.Any(r => r.ToString() == info.Name))
                    {
                        return "File (" + info.Name + ") exists in database but has not been connected to any storage";
                    }
                    return null;
            });
        });
    }
}
}
