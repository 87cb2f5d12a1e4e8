/*
 * A request body read from a source stream, with no length known in advance.
 */
using System.IO;
using System.Net;

namespace QuasaRo.Client.Rest
{
	internal class StreamRequestContent : IRequestContent
	{
		public Stream Stream { get; set; }

		public long? ContentLength => null;

		public string ContentType => "application/octet-stream";

		public StreamRequestContent(Stream stream)
		{
			Stream = stream;
		}

		public void WriteContent(HttpWebRequest request)
		{
			// Chunked sending without write buffering lets a body of unknown length go out in
			// writes of up to 512 KiB as it is read, until Read returns 0.
			request.SendChunked = true;
			request.AllowWriteStreamBuffering = false;
			using (var rs = request.GetRequestStream())
			{
				byte[] buffer = new byte[512 * 1024];
				int read;
				while ((read = Stream.Read(buffer, 0, buffer.Length)) != 0)
				{
					rs.Write(buffer, 0, read);
				}
			}
		}
	}
}
