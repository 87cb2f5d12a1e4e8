using QuasaRo.Core.Common.Data;
using QuasaRo.Vidispine.Common;

namespace QuasaRo.Core.Vidispine.Data
{
    /// <summary>
    /// Content kept on the video server and delivered from there: RedirectUrl is the server's
    /// download address of the item shape named in MediaStorageValue.
    /// </summary>
    public class VidispineMediaContent : ExternalMediaContent
    {
        private readonly IApiHelper _api;

        public VidispineMediaContent(IApiHelper api)
        {
            _api = api;
        }

        public VidispineMediaContent(IApiHelper api, MediaContentBase reference) : base(reference)
        {
            _api = api;
            RedirectUrl = GetVidispineRedirectUrl();
        }

        public string GetVidispineRedirectUrl()
        {
            return _api.GetDownloadUrl(this);
        }
    }
}
