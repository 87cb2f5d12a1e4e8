/*
 * Finds the content-hash row matching both a content length and a hash, adds and saves a new one
 * when none matches, and returns that row's Id.
 */
using System.Linq;

namespace QuasaRo.Core.DataAccess.Repositories {

    class ContentHashRepository : IvRepositoryBase, IContentHashRepository {
        public virtual int EnsureContentHash(long contentLength, string hash) {
            using (var ctx = CreateContext()) {
                // A row counts as a match only when length and hash are both equal.
                var hashItem = ctx.ContentHashes.FirstOrDefault(hc =>
                    hc.ContentLength == contentLength && hc.Hash == hash);
                if (hashItem == null) {
                    hashItem = new Common.DbEntities.DbContentHash
                    {
                        ContentLength = contentLength,
                        Hash = hash
                    };
                    ctx.ContentHashes.Add(hashItem);
                    // The new row is saved here, before its Id is read below.
                    ctx.SaveChanges();
                }

                return hashItem.Id;
            }

        }
    }
}
