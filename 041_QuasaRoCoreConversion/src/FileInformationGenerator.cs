/*
 * Supplies media information only for original references that are neither image nor video and
 * have no Media yet, by returning a Media with a fixed RendererId; converted media gets nothing.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Conversion
{

    /// <summary>
    /// This generator will supply information about images (such as width, height) which will be needed to update certain crop strategies.
    /// </summary>
    public class FileInformationGenerator : IMediaInformationGenerator2, ICorePlugin
    {

        /// <summary>
        /// The generator uses no services, so initialization does nothing.
        /// </summary>
        public void Init(IServiceFactory serviceFactory)
        {
        }

        public Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
        {
            var reference = request.Reference;
            if (ContentTypeUtil.IsImage(reference.ContentType) || ContentTypeUtil.IsVideo(reference.ContentType))
            {
                return null;
            }

            // References that already carry Media are left unchanged.
            if (reference.Media != null)
            {
                return null;
            }

            return new Media()
            {
                RendererId = "65B954CC-4D55-463B-B2D4-EEEEDA30EBA8"
            };

        }

        public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
        {
            // Converted media never receives information from this generator.
            return null;
        }
    }
}
