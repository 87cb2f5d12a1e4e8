/*
 * A data patch with a version number that applies itself and may write to a logger.
 */
namespace QuasaRo.Core.DataAccess.DataPatches
{
    internal interface IDataPatch
    {
        int Version { get; }

        void Apply(IDataPatchLogger logger);
    }
}
