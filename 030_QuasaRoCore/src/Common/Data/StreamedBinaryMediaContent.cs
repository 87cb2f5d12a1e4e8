using System;
using System.IO;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
  /// <summary>
  /// Streamed content - this has the drawback that only one stream can be created. 
  /// </summary>
  public class StreamedBinaryMediaContent : BinaryMediaContentBase
  {
    /// <summary>
    /// The single wrapped stream is shared by every reader and owned by this object, which disposes
    /// it.
    /// </summary>
    private Stream Stream
    {
      get;
      set;
    }

    /// <summary>
    /// Gets the length in number of bytes of this media.
    /// </summary>
    public override long Length
    {
      get
      {
        if (Stream != null)
        {
          return Stream.Length;
        }
        return 0;
      }
    }

    public StreamedBinaryMediaContent() : base()
    {

    }

    public StreamedBinaryMediaContent(Stream stream) : this(null, stream)
    {
    }

    /// <summary>
    /// Construct a media content with a stream and a specified content type. 
    /// </summary>
    /// <param name="reference"></param>
    /// <param name="stream"></param>
    public StreamedBinaryMediaContent(DbMediaContentReference reference, Stream stream) : base(reference)
    {
      // A null stream leaves Stream null, so Length returns 0 but OpenStream throws.
      if (stream != null)
      {
        Stream = stream;
        Offset = 0;
        TotalLength = stream.Length;
      }

      // A reference supplies LastModified through the base constructor, so the current time is
      // used only when there is no reference.
      if (reference == null)
      {
        LastModified = DateTime.Now;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && Stream != null)
      {
        Stream.Dispose();
        Stream = null;
      }
    }

    public override void WriteToStream(System.IO.Stream output)
    {
      IOUtil.CopyStream(OpenStream(), output);
    }

    /// <summary>
    /// Open a stream of this content in order to read the content.
    /// </summary>
    /// <returns></returns>
    public override Stream OpenStream()
    {
      Stream.Position = 0;
      return Stream;
    }

    public override byte[] GetBytes()
    {
      return IOUtil.ReadStream(OpenStream());
    }
  }
}
