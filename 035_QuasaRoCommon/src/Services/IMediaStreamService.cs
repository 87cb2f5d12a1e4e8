using QuasaRo.Common.Data;
using QuasaRo.Common.Data.MediaArchive;
using QuasaRo.Common.Data.Query;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace QuasaRo.Common.Services
{
	/// <summary>
	/// Every operation here is a plain HTTP GET with a bare body, so each returned Stream is sent
	/// to the caller as the response itself, with no message envelope around it. The trailing name
	/// segment defaults to null when the URL leaves it out, so the client-side file name is
	/// optional on every route.
	/// </summary>
	[ServiceContract(Namespace = "http://beldavia.se/QuasaRo/v4/MediaStreamService")]
	public interface IMediaStreamService : IService
	{
		/// <summary>
		/// Download the content of a media asset playable to a browser using Http-get
		/// </summary>
		/// <param name="mediaContentReferenceId">The id of the media content reference to download</param>
		/// <param name="name">The name to use when saving the file on the client side.</param>
		/// <returns>Stream containing the file requested or a text saying that the file wasn't found</returns>
		[WebGet(UriTemplate = "media/{mediaContentReferenceId}/{name=null}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetMediaStreamById(string mediaContentReferenceId, string name);

		/// <summary>
		/// Download the content of a media asset playable to a browser using Http-get. This method do not authenticate the caller to ensure
		/// that the rendering mode on the media isn't PrivateAccess.
		/// </summary>
		/// <param name="mediaContentReferenceId">The id of the media content reference to download</param>
		/// <param name="name">The name to use when saving the file on the client side</param>
		/// <returns>Stream containing the file requested or a text saying that the file wasn't found</returns>
		[WebGet(UriTemplate = "publishedmedia/{mediaContentReferenceId}/{name=null}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetPublishedMediaStreamById(string mediaContentReferenceId, string name);

		/// <summary>
		/// Download the contents of a media archive
		/// </summary>
		/// <param name="key">Key of the media archive</param>
		/// <param name="name">Name of the file to use when saving the file on the client side</param>
		/// <returns>Stream containing the media archive (mime type: application/zip) or a text saying that the archive wasn't found</returns>
		[WebGet(UriTemplate = "Archive/{key}/{name=null}", BodyStyle = WebMessageBodyStyle.Bare)]
		Stream GetZipArchiveById(string key, string name);
	}
}
