/*
 * Maps blob storage onto the file system. Each container is a subdirectory of a root folder named
 * by an app setting, and each blob is a file inside it. GetBlobContainer requires the root to
 * exist but does not create the container directory; ExistsAsync and CreateAsync handle that.
 * Apart from ReadAllAsync, all operations finish synchronously and return already-completed tasks.
 */
using System;
using System.Configuration;
using System.IO;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Windows
{
public class WindowsBlobStorage : IBlobStorage
{
    public const string WindowsBlobStorageRootPathAppSettingsKey = "iv:windowsBlobStorageRootPath";

    public IBlobContainer GetBlobContainer(string containerName)
    {
        var path = ConfigurationManager.AppSettings[WindowsBlobStorageRootPathAppSettingsKey];
        // A missing, empty or whitespace setting fails here with QuasaRoCoreException instead of
        // later with a path error.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new QuasaRoCoreException("Missing app settings configuration " + WindowsBlobStorageRootPathAppSettingsKey);
        }
        var root = new DirectoryInfo(path);
        if (!root.Exists)
        {
            throw new QuasaRoCoreException("Windows blob storage root path " + path + " does not exist");
        }
        // The container directory may not exist yet; no check or creation happens here.
        var directory = new DirectoryInfo(Path.Combine(root.FullName, containerName));
        return new WindowsBlobContainer(directory);
    }
}

public class WindowsBlobContainer : IBlobContainer
{
    private readonly DirectoryInfo _directory;

    public WindowsBlobContainer(DirectoryInfo directory)
    {
        _directory = directory;
    }

    public System.Threading.Tasks.Task<bool> ExistsAsync()
    {
        return System.Threading.Tasks.Task.FromResult(_directory.Exists);
    }

    public System.Threading.Tasks.Task CreateAsync()
    {
        _directory.Create();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task AppendAsync(string fileName, byte[] data)
    {
        var path = Path.Combine(_directory.FullName, fileName);
        // FileMode.Append creates the file if it is absent and writes at its end, so repeated
        // calls concatenate the data into one blob.
        using (FileStream fs = File.Open(path, FileMode.Append, FileAccess.Write))
        {
            fs.Write(data, 0, data.Length);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    public async System.Threading.Tasks.Task<byte[]> ReadAllAsync(string fileName)
    {
        var path = Path.Combine(_directory.FullName, fileName);
        using (var stream = File.OpenRead(path))
        {
            // The buffer is sized to the bytes left from the current position, which is zero for a
            // freshly opened stream, so it spans the whole file.
            var buffer = new byte[stream.Length - stream.Position];
            await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            return buffer;
        }
    }

    public System.Threading.Tasks.Task DeleteAsync()
    {
        // A recursive delete removes the container directory together with every blob in it.
        _directory.Delete(recursive: true);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task DeleteAsync(string fileName)
    {
        var path = Path.Combine(_directory.FullName, fileName);
        // Deleting a blob that does not exist is a silent no-op.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
}
