using Castle.DynamicProxy;
using Solrevia.ApplicationBlocks.MultiCacheProviders.Interfaces;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    /// <summary>
    /// Redis is the only member and values start at 1, so default(CacheProviderType) names no
    /// provider.
    /// </summary>
    public enum CacheProviderType { Redis = 1 }

    public interface ICacheProxy
    {
        /// <summary>
        /// TryGetCache feature is used with IInterceptor to check if object is in the cache
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="invocation"></param>
        /// <returns></returns>
        Task<T> TryGetCacheAsync<T>(IMultiCacheProviderConfig attr, IInvocation invocation);

        /// <summary>
        /// TryGetCache feature is used with Intercept and synchronous method
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="invocation"></param>
        /// <param name="forceRefresh"></param>
        /// <returns></returns>
        T TryGetCache<T>(IMultiCacheProviderConfig attr, IInvocation invocation, bool forceRefresh = false);

        /// <summary>
        /// This method is used to GetCache for a method returning a Task
        /// </summary>
        Task<T> TryGetCacheForTask<T>(IMultiCacheProviderConfig attr, IInvocation invocation, bool forceRefresh = false);

        /// <summary>
        /// The provider type picks which backing cache is cleared; the other members read theirs
        /// from the config instead.
        /// </summary>
        Task ClearAllKeysAsync(CacheProviderType cacheProvider);
        void ClearAllKeys(CacheProviderType cacheProvider);

        /// <summary>
        /// Writes all the Keys and Values to the log
        /// </summary>
        /// <param name="cacheProvider"></param>
        Task DumpAllKeysToLogAsync(CacheProviderType cacheProvider);
        /// <summary>
        /// Synchronous counterpart of DumpAllKeysToLogAsync.
        /// </summary>
        void DumpAllKeysToLog(CacheProviderType cacheProvider);
    }
}
