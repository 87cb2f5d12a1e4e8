/*
 * Contract for components that extract a list of raw metadata entries from media content.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Analysers
{
    public interface IMediaAnalyser
    {
        IList<RawMetadata> ReadMetadata(MediaContent content);
    }
}
