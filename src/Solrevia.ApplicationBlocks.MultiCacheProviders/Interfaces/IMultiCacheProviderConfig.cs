/*
 * Gives the caching settings for an intercepted Castle DynamicProxy call: an off switch, the
 * provider, how parameters vary the key, and a lifetime in seconds.
 */
using Castle.DynamicProxy;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders.Interfaces
{
    public interface IMultiCacheProviderConfig
    {
        bool IsDisable { get; }
        bool MinimizeCacheMiss { get; }

        CacheProviderType CacheProvider { get; }
        VaryByParamsType VaryByParamsType { get; }
        int TTLSec { get; }

        string GetCacheKey(IInvocation invocation);
        string GetCacheKeyRaw(IInvocation invocation);
    }
}
