namespace Se.AlteTec.IO.Compress.GZip {

	using System;
	using System.IO;

	using Se.AlteTec.IO.Compress.Zip.Compression;
	using Se.AlteTec.IO.Compress.Zip.Compression.Streams;
	using Se.AlteTec.IO.Compress.Checksums;

	/// <summary>
	/// This filter stream is used to compress a stream into a "GZIP" stream.
	/// The "GZIP" format is described in RFC 1952.
	/// </summary>
    public class GZipOutputStream : DeflaterOutputStream {

        public GZipOutputStream(Stream baseOutputStream)
            : this(baseOutputStream, 4096) {
        }


        protected Crc32 crc = new Crc32();

		/// <summary>
		/// Creates a GzipOutputStream with the given buffer size
		/// </summary>
		/// <param name="baseOutputStream">
		/// The stream to write the compressed data to
		/// </param>
		/// <param name="size">
		/// The buffer size
		/// </param>
        public GZipOutputStream(Stream baseOutputStream, int size)
            : base(baseOutputStream, new Deflater(Deflater.DEFAULT_COMPRESSION, true), size) {
            // Ticks divided by 10000 gives milliseconds; the cast keeps only the low 32 bits,
            // which the header stores least significant byte first.
            int mod_time = (int)(DateTime.Now.Ticks / 10000);  // Ticks give back 100ns intervals
            byte[] gzipHeader = {
			    /* The two magic bytes */
			    (byte) (GZipConstants.GZIP_MAGIC >> 8), (byte) GZipConstants.GZIP_MAGIC,
			    /* The compression type */
			    (byte) Deflater.DEFLATED,
			    /* The flags (not set) */
			    0,
			    /* The modification time */
			    (byte) mod_time, (byte) (mod_time >> 8),
			    (byte) (mod_time >> 16), (byte) (mod_time >> 24),
			    /* The extra flags */
			    0,
			    /* The operating system (unknown) */
			    (byte) 255
		    };
            // The 10-byte header is written to the base stream in the constructor, so it precedes
            // every compressed byte.
            baseOutputStream.Write(gzipHeader, 0, gzipHeader.Length);
        }

		/// <summary>
		/// Writes the given buffer to the compressed output stream
		/// </summary>
		/// <param name="buf">
		/// The buffer to write
		/// </param>
		/// <param name="off">
		/// The offset in the buffer 
		/// </param>
		/// <param name="len">
		/// The number of bytes to write
		/// </param>
		public override void Write(byte[] buf, int off, int len) {
			// The checksum covers the uncompressed input, so it is taken here before the data is
			// deflated.
			crc.Update(buf, off, len);
			base.Write(buf, off, len);
		}

		/// <summary>
		/// Finishes writing compressed data to the output stream
		/// and closes the underlying stream.
		/// </summary>
		public override void Close() {
			// Finish has to run while the base stream is still open, or the trailer could not be
			// written.
			this.Finish();
			baseOutputStream.Close();
		}
		
		/// <summary>
		/// Finishes the stream by calling finish() on the deflater.
		/// Normally this method is not to be called by you since 
		/// you can close the underlying stream as well and let the
		/// close-method handle this. On finish this method also writes the
		/// checksum and size to the end of the output stream.
		/// This method is provided to allow you to perform other operations
		/// on the stream before finally closing it. 
		/// </summary>
		public override void Finish() {
			// The deflater's remaining output is flushed first, so the trailer follows all
			// compressed data.
			base.Finish();

			// Only the low 32 bits of the input count reach the trailer.
			int totalin = def.TotalIn;
			int crcval = (int) (crc.Value & 0xffffffff);

			// The trailer is the CRC, then the input length, each four bytes with the least
			// significant first. For example, a length of 300 (0x12C) is written as 2C 01 00 00.
			byte[] gzipFooter = {
                                    (byte) crcval, (byte) (crcval >> 8), (byte) (crcval >> 16), (byte) (crcval >> 24),
                                    (byte) totalin, (byte) (totalin >> 8), (byte) (totalin >> 16), (byte) (totalin >> 24)
                                };

			baseOutputStream.Write(gzipFooter, 0, gzipFooter.Length);
		}
	}
}
