using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Vidispine.Common;

namespace QuasaRo.Core.Vidispine.Data
{
    /// <summary>
    /// The bytes of content kept on the video server, downloaded from the item shape named in the
    /// reference's MediaStorageValue.
    /// </summary>
    public class VidispineBinaryHttpMediaContent : BinaryHttpMediaContent
    {
        public VidispineBinaryHttpMediaContent(IApiHelper api, DbMediaContentReference reference)
            : base(reference, new StreamedMediaContentSource(api.Download(reference)))
        {
        }
    }
}
