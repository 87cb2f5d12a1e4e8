/*
 * A request body of UTF-8 JSON bytes, whose length comes from the array and which is written in
 * one block.
 */
using System.Net;

namespace QuasaRo.Client.Rest
{
	internal class JsonRequestContent : IRequestContent
	{
		public byte[] Content { get; set; }

		public long? ContentLength => Content?.LongLength;

		public string ContentType => "application/json; charset=utf-8";

		public JsonRequestContent(byte[] content)
		{
			Content = content;
		}

		public void WriteContent(HttpWebRequest request)
		{
			// A null or empty body never opens the request stream.
			if (Content != null && Content.Length > 0)
			{
				using (var rs = request.GetRequestStream())
				{
					rs.Write(Content, 0, Content.Length);
				}
			}
		}
	}
}
