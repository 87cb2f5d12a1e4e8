/*
 * Plugin contract that builds Media descriptions, with one method for original content and one for
 * a converted rendition.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Analysers
{
    public interface IMediaInformationGenerator2 : ICorePlugin
    {
        Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request);
        Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request);
    }
}
