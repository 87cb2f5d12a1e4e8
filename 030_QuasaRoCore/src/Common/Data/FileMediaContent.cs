/*
 * Binary media content backed by a file on disk. Its length, streams and bytes are read from the
 * file each time they are asked for, so nothing is kept in memory.
 */
using System.IO;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
  /// <summary>
  /// File contents are always read from disk.
  /// </summary>
  public class FileMediaContent : BinaryMediaContentBase
  {
    private readonly FileInfo _file;

    /// <summary>
    /// Gets the length in number of bytes of this media.
    /// </summary>
    /// <value>The length.</value>
    public override long Length
    {
      // FileInfo caches the file's state from the Exists check, so a change to the file after
      // construction may not be reflected here.
      get { return _file.Length; }
    }

    public FileMediaContent(string path, string name = null)
    {
      _file = new FileInfo(path);
      if (!_file.Exists)
      {
        throw new FileNotFoundException("Cannot find file", _file.FullName);
      }
      
      // A null name falls back to the file's own name, but an empty or whitespace name is
      // rejected.
      if (name != null && string.IsNullOrWhiteSpace(name))
      {
        throw new System.ArgumentException("You need to supply a correct name or pass in null.");
      }

      Name = name ?? _file.Name;
    }

    public override void WriteToStream(System.IO.Stream output)
    {
      // Only the file stream opened here is disposed; output is left to the caller.
      using (var fileStream = OpenStream())
      {
        IOUtil.CopyStream(fileStream, output);
      }
    }

    public override Stream OpenStream()
    {
      return _file.OpenRead();
    }

    public override byte[] GetBytes()
    {
      return File.ReadAllBytes(_file.FullName);
    }
  }
}
