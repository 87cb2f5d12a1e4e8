using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    internal static class MetadataCacheArgsExtensions
    {
        /// <summary>
        /// True when the metadata value was created, deleted or changed.
        /// </summary>
        public static bool IsModified(this MetadataCacheArgs args)
        {
            return args.MetadataBefore == null || args.MetadataAfter == null || !Equals(args.MetadataBefore.Value, args.MetadataAfter.Value);
        }
    }
}
