/*
 * Constructs a CachedRepositoryRegistry over this assembly, passing IRepository and
 * IIvRepositoryBase as its two interface types.
 */
using System;
using QuasaRo.Core.Common;

namespace QuasaRo.Core.DataAccess.Repositories
{
    [CLSCompliant(false)]
    public class RepositoryRegistry : CachedRepositoryRegistry
    {
        public RepositoryRegistry() : base(typeof(RepositoryRegistry).Assembly, typeof(IRepository), typeof(IIvRepositoryBase)) { }
    }
}
