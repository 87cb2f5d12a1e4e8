using System;
using System.IO;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
  /// <summary>
  /// Holds the whole content in memory. Content may be null after the parameterless or reference
  /// constructors, in which case Length reports 0.
  /// </summary>
  public class BufferedBinaryMediaContent : BinaryMediaContentBase
  {
    private byte[] Content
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
        return Content == null ? 0 : Content.Length;
      }
    }

    public BufferedBinaryMediaContent() : base() { }

    public BufferedBinaryMediaContent(byte[] content)
      : this()
    {
      Content = content;
      Offset = 0;
      // Throws NullReferenceException on a null array before Content is usable.
      TotalLength = content.Length;
      LastModified = DateTime.Now;
    }

    public BufferedBinaryMediaContent(StreamedBinaryMediaContent streamedContent)
      : base(streamedContent)
    {
      Content = ReadStream(streamedContent.OpenStream());
    }

    public BufferedBinaryMediaContent(DbMediaContentReference reference)
      : base(reference)
    {

    }

    public BufferedBinaryMediaContent(Stream stream) : this()
    {
      Content = ReadStream(stream);
    }

    /// <summary>
    /// Sizes the buffer from stream.Length, so the stream must be seekable. It rewinds to the start
    /// before reading, and reads until the buffer is full or the stream ends.
    /// </summary>
    private static byte[] ReadStream(Stream stream)
    {
      if(stream == null)
      {
        throw new ArgumentNullException("stream");
      }

      byte[] content = new byte[stream.Length];
      if(stream.Position > 0)
      {
        stream.Position = 0;
      }
      int total = 0;
      while(total < content.Length)
      {
        int read = stream.Read(content, total, content.Length - total);
        if(read <= 0)
        {
          break;
        }
        total += read;
      }
      return content;
    }

    /// <summary>
    /// Write this media content to the specified output stream.
    /// </summary>
    /// <param name="output"></param>
    public override void WriteToStream(System.IO.Stream output)
    {
      // The cast to int limits writes to buffers under 2 GB, which matches the limit on array
      // length.
      output.Write(Content, 0, (int)Length);
    }

    /// <summary>
    /// Open a stream of this content in order to read the content.
    /// </summary>
    /// <returns></returns>
    public override Stream OpenStream()
    {
      // Wraps the same array without copying it, so changes made through SetBytes or to GetBytes'
      // result are visible to any later stream.
      return new MemoryStream(Content);
    }

    public void SetBytes(byte[] content)
    {
      Content = content;
    }

    public override byte[] GetBytes()
    {
      return Content;
    }
  }
}
