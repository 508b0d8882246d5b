using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Linq;

namespace Agent.Data.NHibernate
{
    public static class NHibernateExtensions
    {
        /// <summary>
        /// Enable caching for a query in the default cache region
        /// </summary>
        public static IQueryable<TEntity> WithCaching<TEntity>(this IQueryable<TEntity> query)
        {
            // Only NHibernate LINQ queries accept these options. Any other IQueryable, such as an
            // in-memory one, comes back unchanged, so these calls do nothing there.
            if (query is NhQueryable<TEntity> nhQuery)
            {
                // Caching needs SetCacheable; a region alone does not cache results.
                return nhQuery.WithOptions(o => o
                    .SetCacheable(true)
                    .SetCacheRegion("default"));
            }
            return query;
        }

        /// <summary>
        /// Set a specific cache region for a query
        /// </summary>
        public static IQueryable<TEntity> WithCacheRegion<TEntity>(this IQueryable<TEntity> query, string region)
        {
            if (query is NhQueryable<TEntity> nhQuery)
            {
                // This sets the region only and does not mark the query cacheable, so call
                // WithCaching as well for results to be cached.
                return nhQuery.WithOptions(o => o.SetCacheRegion(region));
            }
            return query;
        }

        /// <summary>
        /// Set cache mode for a query
        /// </summary>
        public static IQueryable<TEntity> WithCacheMode<TEntity>(this IQueryable<TEntity> query, CacheMode mode)
        {
            if (query is NhQueryable<TEntity> nhQuery)
            {
                // The mode decides whether this query reads from or writes to the cache.
                return nhQuery.WithOptions(o => o.SetCacheMode(mode));
            }

            return query;
        }
    }
}
