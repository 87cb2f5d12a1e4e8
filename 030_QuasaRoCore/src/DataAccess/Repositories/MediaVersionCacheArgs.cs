namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// A version replaced by another one.
    /// </summary>
    public class MediaVersionCacheArgs
    {
        public int OldVersionId { get; set; }

        public int NewVersionId { get; set; }
    }
}
