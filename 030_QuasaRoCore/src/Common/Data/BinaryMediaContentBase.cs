using System;
using System.IO;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
  /// <summary>
  /// Base for media whose bytes can be fetched whole, streamed or written out. Offset and
  /// TotalLength describe the range served, while Length is the size the subclass actually holds.
  /// </summary>
  public abstract class BinaryMediaContentBase : MediaContent
  {
    /// <summary>
    /// Gets the length in number of bytes of this media.
    /// </summary>
    public abstract long Length { get; }

    public string ETag { get; set; }
    public DateTime LastModified { get; set; }

    public long Offset { get; set; }
    public long TotalLength { get; set; }
    public TimeSpan? CacheTimeout { get; set; }
    public string CacheControl { get; set; }
    public bool Download { get; set; }

    protected BinaryMediaContentBase() { }

    /// <summary>
    /// Copy constructor. CacheControl is not copied, so a copy starts with it null. A null source
    /// leaves every field at its default.
    /// </summary>
    protected BinaryMediaContentBase(BinaryMediaContentBase binaryContent)
      : base(binaryContent)
    {
      if (binaryContent != null)
      {
        ETag = binaryContent.ETag;
        LastModified = binaryContent.LastModified;
        Offset = binaryContent.Offset;
        TotalLength = binaryContent.TotalLength;
        CacheTimeout = binaryContent.CacheTimeout;
        Download = binaryContent.Download;
      }
    }

    protected BinaryMediaContentBase(DbMediaContentReference reference) : base(reference)
    {
      if (reference != null)
      {
        ContentType = reference.ContentType;
        // A reference without a modification date gets the current time, so LastModified is never
        // left at DateTime.MinValue here.
        LastModified = reference.DateModified.GetValueOrDefault(DateTime.Now);
        ETag = reference.ETag;
      }
    }

    /// <summary>
    /// Fetch the content as a byte array. (This will read the entire content into memory) 
    /// </summary>
    /// <returns></returns>
    public abstract byte[] GetBytes();

    /// <summary>
    /// Write this media content to the specified output stream.
    /// </summary>
    /// <param name="output"></param>
    public abstract void WriteToStream(System.IO.Stream output);

    /// <summary>
    /// Open a read-only stream of this media content.
    /// </summary>
    /// <returns></returns>
    public abstract Stream OpenStream();

    public override string ToString()
    {
      return base.ToString() + " Content: " + TotalLength + " bytes";
    }
  }
}
