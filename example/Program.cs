/*
 * Builds a Castle class proxy of WordService whose virtual methods go through
 * MultiCacheProviderInterceptor, backed by a CacheProxy holding a single Redis provider. It then
 * prints each word argument with its shouted form and letter count, asks the CacheProxy to dump
 * the Redis keys to the log, and clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using log4net;
using log4net.Config;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders.Example
{
    public class WordService
    {
        /// <summary>
        /// Shout puts this counter in its text, so a result read back from the cache shows the call
        /// number of the run that stored it.
        /// </summary>
        protected int Calls;

        [MultiCacheProvider(ttlSec: 60, varyByParamsType: VaryByParamsType.All)]
        public virtual string Shout(string word)
        {
            Calls++;
            return string.Format("{0}! (computed by call {1})", word.ToUpper(), Calls);
        }

        [MultiCacheProvider(ttlSec: 60, varyByParamsType: VaryByParamsType.All)]
        public virtual async Task<int> CountLettersAsync(string word)
        {
            await Task.Delay(10);
            return word.Length;
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            var log = LogManager.GetLogger(typeof(Program));

            // "--redis" must be followed by a connection string; for example, "a --redis host:1 b"
            // gives connection "host:1" and words "a" and "b".
            var redisIndex = Array.IndexOf(args, "--redis");
            var connectionString = redisIndex >= 0 ? args[redisIndex + 1] : "localhost:6379,allowAdmin=true";
            var words = args.Where((x, i) => redisIndex < 0 || (i != redisIndex && i != redisIndex + 1));

            var redis = new RedisCacheProvider(new JsonRedisSerializer(), connectionString);
            var cacheProxy = new CacheProxy(new Dictionary<CacheProviderType, ICacheProvider> { { CacheProviderType.Redis, redis } }, log);
            var interceptor = new MultiCacheProviderInterceptor(cacheProxy, log);
            // CreateClassProxy can only intercept virtual members, which is why WordService's
            // cached methods are virtual.
            var service = new ProxyGenerator().CreateClassProxy<WordService>(interceptor);

            foreach (var word in words)
            {
                // Arguments are evaluated left to right, so Shout runs before CountLettersAsync is
                // awaited for the same word.
                Console.WriteLine("{0} -> {1}, {2} letters", word, service.Shout(word), await service.CountLettersAsync(word));
            }

            cacheProxy.DumpAllKeysToLog(CacheProviderType.Redis);
            cacheProxy.ClearAllKeys(CacheProviderType.Redis);
        }
    }
}
