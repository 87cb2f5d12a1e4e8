/*
 * Decodes an image from a stream into a Bitmap, keeps the raw bytes, and can also read the image's
 * XMP metadata. WebP input is decoded through the WebP library, going from content to picture to
 * bitmap. Other formats are decoded by a Bitmap built over a memory copy, and their XMP is read
 * through the Leadtools converter. Every disposable created along the way is added to one list and
 * released together by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Lib.Xml;
using QuasaRo.Core.Util;
using Valnomex.Google.LibWebP;

namespace QuasaRo.Core.Conversion
{
    public class ImageData : IDisposable
    {
        public Bitmap Bitmap { get; }
        public XmpDocument Xmp { get; }
        public byte[] RawData { get; }

        /// <summary>
        /// Filled in creation order and disposed in that same list order.
        /// </summary>
        private readonly IList<IDisposable> _disposables = new List<IDisposable>();

        private ImageData(Stream stream, string contentType, bool extractXmp)
        {
            // The stream is read once, so decoding and the XMP lookup each work from their own
            // copy over the same bytes.
            RawData = stream.ReadAll();
            if (contentType == "image/webp")
            {
                var webp = new WebPContent(RawData);
                _disposables.Add(webp);
                var pic = webp.GetPictureObject();
                _disposables.Add(pic);
                Bitmap = pic.ConvertToBitmap();
                _disposables.Add(Bitmap);
                if (extractXmp)
                {
                    // If the file has no XMP chunk, an empty chunk is parsed instead, so the
                    // parser never gets a null chunk.
                    var xmpChunk = webp.GetChunk("XMP") ?? new WebPChunk("XMP");
                    Xmp = XmpDocument.FromXmpBytes(xmpChunk.ToArray());
                }
            }
            else
            {
                Bitmap = new Bitmap(new MemoryStream(RawData));
                _disposables.Add(Bitmap);
                if (extractXmp)
                {
                    var ext = MediaNameUtil.GetExtensionFromContentType(contentType);
                    using(var ms = new MemoryStream(RawData))
                    using (var xmpStream = LeadtoolsConverter.RetrieveXmpStream(ms, ext))
                    {
                        if (xmpStream != null)
                        {
                            Xmp = XmpDocument.FromXmpStream(xmpStream);
                        }

                        // Covers both a missing XMP stream and a parse that yields null, so Xmp is
                        // set whenever extraction was requested here.
                        if (Xmp == null)
                        {
                            Xmp = XmpDocument.CreateEmpty();
                        }
                    }
                }
            }
        }

        ~ImageData()
        {
            // Passing false skips the list, so managed objects are never touched during
            // finalization.
            Dispose(false);
        }

        public static ImageData Create(BinaryHttpMediaContent content, bool extractXmp)
        {
            var contentType = content.ContentType;
            using (var stream = content.ContentSource.GetStream())
            {
                // Closing the source stream afterwards is harmless, because the constructor has
                // already copied it into RawData.
                return ImageData.Create(stream, contentType, extractXmp);
            }
        }

        public static ImageData Create(Stream inputStream, string contentType, bool extractXmp)
        {
            return new ImageData(inputStream, contentType, extractXmp);
        }
	
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // get rid of managed resources
                foreach (var disp in _disposables)
                {
                    disp?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
