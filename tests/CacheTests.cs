/*
 * Integration tests that run the caching chain against a live Redis on database 9, using
 * MULTICACHE_REDIS or localhost. Each test gets a fresh log4net repository with a memory appender,
 * an emptied database, and a Service proxy wired as a caller would wire it. Service's methods
 * append a shared call counter to their name, so asserts can tell a cached answer ("get1" again)
 * from a new run ("get2"). Recorder replaces the caching interceptor with a callback, either to
 * capture an invocation or to drive CacheProxy directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Solrevia.ApplicationBlocks.MultiCacheProviders.Example;
using StackExchange.Redis;
using Xunit;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders.Tests
{
    public class Service
    {
        /// <summary>
        /// The counter is shared by every method, so one test's expected numbers depend on the
        /// order of its calls across methods.
        /// </summary>
        public int Calls;

        protected string Next(string name)
        {
            // Interlocked keeps the count exact when runs happen on other threads, such as Slow's
            // refresh beside a cached answer; for example, the first Get returns "get1".
            return name + Interlocked.Increment(ref Calls);
        }

        [MultiCacheProvider(ttlSec: 30)]
        public virtual string Get() { return Next("get"); }

        [MultiCacheProvider(ttlSec: 30)]
        public virtual async Task<string> GetAsync() { await Task.Delay(1); return Next("getasync"); }

        [MultiCacheProvider(ttlSec: 1)]
        public virtual string Short() { return Next("short"); }

        [MultiCacheProvider(minimizeCacheMiss: true)]
        public virtual string Slow() { Thread.Sleep(500); return Next("slow"); }

        [MultiCacheProvider(isDisable: true)]
        public virtual string Disabled() { return Next("disabled"); }

        public virtual string Plain() { return Next("plain"); }

        [MultiCacheProvider]
        public virtual void Nothing() { Next("nothing"); }

        [MultiCacheProvider(varyByParamsType: VaryByParamsType.Annotated)]
        public virtual string Keyed([CacheParam] int id, string name) { return name + id; }

        [MultiCacheProvider(varyByParamsType: VaryByParamsType.Annotated)]
        public virtual string Listed([CacheParam] int[] ids) { return string.Join(",", ids); }

        [MultiCacheProvider]
        public virtual string Fail() { Next("fail"); throw new InvalidOperationException(); }

        [MultiCacheProvider]
        public virtual async Task<string> FailAsync() { await Task.Delay(1); Next("failasync"); throw new InvalidOperationException(); }
    }

    /// <summary>
    /// Never calls Proceed, so the target method runs only if the callback makes it run; otherwise
    /// a string method returns null.
    /// </summary>
    public class Recorder : IInterceptor
    {
        protected Action<IInvocation> OnCall;

        public Recorder(Action<IInvocation> onCall) { OnCall = onCall; }

        public void Intercept(IInvocation invocation) { OnCall(invocation); }
    }

    public class CacheTests
    {
        /// <summary>
        /// Selected through defaultDatabase in the connection string, and used again to read TTLs
        /// straight from Redis.
        /// </summary>
        protected const int TestDatabase = 9;
        protected static readonly string ConnectionString = (Environment.GetEnvironmentVariable("MULTICACHE_REDIS")
            ?? "localhost:6379,allowAdmin=true") + ",defaultDatabase=" + TestDatabase;
        /// <summary>
        /// Shared by all tests to inspect key expiry directly, without going through the provider.
        /// </summary>
        protected static readonly ConnectionMultiplexer Connection = ConnectionMultiplexer.Connect(ConnectionString);
        protected static readonly ProxyGenerator Generator = new ProxyGenerator();

        /// <summary>
        /// xUnit builds a new class instance per test, so each test sees only its own log events;
        /// the Guid-named repository keeps these separate too.
        /// </summary>
        protected readonly MemoryAppender Appender = new MemoryAppender();
        protected readonly ILog Log;
        protected readonly RedisCacheProvider Redis;
        protected CacheProxy CacheProxy;
        protected MultiCacheProviderInterceptor Interceptor;
        protected Service Service;

        public CacheTests()
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, Appender);
            Log = LogManager.GetLogger(repository.Name, "tests");
            Redis = new RedisCacheProvider(new JsonRedisSerializer(), ConnectionString);
            // Empties the test database so that key lists and call counts start from nothing in
            // every test.
            Redis.ClearAllKeys();
            Service = Wire(Redis);
        }

        // joins the classes as a caller does: provider -> CacheProxy -> interceptor -> Castle proxy
        protected Service Wire(ICacheProvider provider)
        {
            // Overwrites the CacheProxy and Interceptor fields, so after a second Wire they refer
            // to the newest chain, not to the one behind Service.
            CacheProxy = new CacheProxy(new Dictionary<CacheProviderType, ICacheProvider> { { CacheProviderType.Redis, provider } }, Log);
            Interceptor = new MultiCacheProviderInterceptor(CacheProxy, Log);
            return Generator.CreateClassProxy<Service>(Interceptor);
        }

        protected static string Key(string method)
        {
            // The default key form the tests expect, for example
            // "solrevia.applicationblocks.multicacheproviders.tests.service_get".
            return (typeof(Service).FullName + "_" + method).ToLower();
        }

        [Fact]
        public void SyncResultIsStoredWithItsTtl()
        {
            Assert.Equal("get1", Service.Get());
            Assert.Equal("get1", Service.Get());
            Assert.Equal(1, Service.Calls);
            Assert.Equal("get1", Redis.Get<string>(Key("get")));
            // A TTL between 25 and 30 seconds shows ttlSec 30 was applied when the entry was
            // stored.
            Assert.InRange(Connection.GetDatabase(TestDatabase).KeyTimeToLive(Key("get")).Value.TotalSeconds, 25, 30);

            // a method that throws runs once, and its own exception reaches the caller
            Assert.Throws<InvalidOperationException>(() => Service.Fail());
            // The second count comes from Fail's single run; nothing was cached for it.
            Assert.Equal(2, Service.Calls);
        }

        [Fact]
        public async Task TaskResultIsStored()
        {
            Assert.Equal("getasync1", await Service.GetAsync());
            Assert.Equal("getasync1", await Service.GetAsync());
            Assert.Equal(1, Service.Calls);

            await Assert.ThrowsAsync<InvalidOperationException>(() => Service.FailAsync());
            Assert.Equal(2, Service.Calls);
        }

        [Fact]
        public void CacheKeyForms()
        {
            IInvocation invocation = null;
            // Records the invocation of Keyed(7, "x") without running it, for building keys by
            // hand.
            Generator.CreateClassProxy<Service>(new Recorder(x => invocation = x)).Keyed(7, "x");
            var prefix = typeof(Service).FullName.ToLower();
            // The argument text VaryByParamsType.All is expected to yield, hashed and lowercased.
            var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("7::\"x\""))).ToLower();
            var all = new MultiCacheProviderAttribute("K", "Pre", "Suf", varyByParamsType: VaryByParamsType.All);

            // With only the annotated argument, the value 7 appears in the key as plain text after
            // the type-and-method prefix.
            Assert.Equal(prefix + "_keyed_args_7", typeof(Service).GetMethod("Keyed").GetCustomAttribute<MultiCacheProviderAttribute>().GetCacheKey(invocation));
            // A given name replaces the method name but keeps the lowercased type prefix.
            Assert.Equal(prefix + "_k", new MultiCacheProviderAttribute("K").GetCacheKey(invocation));
            // Prefix and suffix replace the type prefix; GetCacheKey hashes the argument text that
            // GetCacheKeyRaw leaves as it is.
            Assert.Equal("pre_k_args_suf" + md5, all.GetCacheKey(invocation));
            Assert.Equal("pre_k_args_suf7::\"x\"", all.GetCacheKeyRaw(invocation));
            // An empty key name is rejected when the attribute is built.
            Assert.Throws<InvalidOperationException>(() => new MultiCacheProviderAttribute(""));

            // an annotated argument with no text form of its own still tells its calls apart
            Assert.Equal("1", Service.Listed(new[] { 1 }));
            // Different arrays must give different keys; a shared key would return "1" again.
            Assert.Equal("2", Service.Listed(new[] { 2 }));
        }

        [Fact]
        public void EntryExpiresAfterTtl()
        {
            Assert.Equal("short1", Service.Short());
            Assert.Equal("short1", Service.Short());
            // 1.5 seconds outlives the 1-second TTL, so the next call finds no entry and runs the
            // method.
            Thread.Sleep(1500);
            Assert.Equal("short2", Service.Short());
        }

        [Fact]
        public async Task ForceRefreshRunsTheMethodAndOverwritesTheEntry()
        {
            Service.Get();
            await Service.GetAsync();
            // Get gave "get1" and GetAsync "getasync2"; with forced refresh both run again (counts
            // 3 and 4) and their entries are overwritten.
            Interceptor.ForceRefreshCache = true;

            Assert.Equal("get3", Service.Get());
            Assert.Equal("getasync4", await Service.GetAsync());
            Assert.Equal("get3", Redis.Get<string>(Key("get")));
            Assert.Equal("getasync4", Redis.Get<string>(Key("getasync")));
        }

        [Fact]
        public void MinimizeCacheMissAnswersFromTheCacheAndRefreshesIt()
        {
            Assert.Equal("slow1", Service.Slow());
            // Returned from the cache while the method runs again beside it; the one-second sleep
            // outlasts Slow's 500 ms, leaving "slow2" stored.
            Assert.Equal("slow1", Service.Slow());
            Thread.Sleep(1000);
            Assert.Equal("slow2", Redis.Get<string>(Key("slow")));
        }

        [Fact]
        public void BypassRunsTheMethodEveryTimeAndStoresNothing()
        {
            Service.Disabled();
            Service.Disabled();
            Service.Plain();
            Service.Plain();
            Service.Nothing();
            Service.Nothing();
            // Six runs: isDisable, a missing attribute and a void return each bypass the cache.
            Assert.Equal(6, Service.Calls);

            // Set before a new chain is wired and reset in finally, because AppSettings is shared
            // by the whole process and the other tests expect caching on.
            ConfigurationManager.AppSettings["DisableAllMultiCacheProviderInterceptor"] = "true";
            try
            {
                var disabledAll = Wire(Redis);
                Assert.Equal("get1", disabledAll.Get());
                Assert.Equal("get2", disabledAll.Get());
            }
            finally
            {
                ConfigurationManager.AppSettings["DisableAllMultiCacheProviderInterceptor"] = "false";
            }
            // Neither the bypassed methods nor the globally disabled chain left any entry in
            // Redis.
            Assert.Empty(Redis.GetAllKeyAndValues());
        }

        [Fact]
        public async Task WhenRedisIsDownTheMethodStillAnswers()
        {
            // Port 1 with short timeouts and abortConnect=false gives a provider that is built
            // without error but whose calls fail quickly.
            var service = Wire(new RedisCacheProvider(new JsonRedisSerializer(), "localhost:1,abortConnect=false,connectTimeout=100,syncTimeout=100"));

            Assert.Equal("get1", service.Get());
            Assert.Equal("getasync2", await service.GetAsync());
            // Each call ran the method, counting 1 to 3 on this proxy's own counter.
            Assert.Equal("slow3", service.Slow());
            // an entry the method's type can't read: answered by the method running beside it, once
            Redis.Store(Key("slow"), 5);
            Assert.Equal("slow1", Service.Slow());
            // Waits for any run beside the answer to finish before counting calls.
            Thread.Sleep(700);
            Assert.Equal(3, service.Calls);
            Assert.Equal(1, Service.Calls);
            // Both chains log to the same appender, so the error events of both are counted
            // together.
            Assert.Equal(3, Appender.GetEvents().Count(x => x.Level == Level.Error));
        }

        [Fact]
        public void TryGetCacheAsyncWithTheCallersOwnInvocation()
        {
            // Runs TryGetCacheAsync with the method's own attribute and invocation, blocking until
            // it finishes; GetResult rethrows the original exception rather than an
            // AggregateException, which the Fail assert below depends on.
            var service = Generator.CreateClassProxy<Service>(new Recorder(x => x.ReturnValue = Task.Run(() =>
                CacheProxy.TryGetCacheAsync<string>(x.Method.GetCustomAttribute<MultiCacheProviderAttribute>(), x)).GetAwaiter().GetResult()));

            Assert.Equal("get1", service.Get());
            Assert.Equal("get1", service.Get());
            Assert.Equal(1, service.Calls);
            Assert.Throws<InvalidOperationException>(() => service.Fail());
            Assert.Equal(2, service.Calls);
        }

        [Fact]
        public async Task ClearAllKeys()
        {
            Service.Get();
            // CacheProxy is still the constructor's chain here, so clearing reaches the same
            // database as Redis.
            CacheProxy.ClearAllKeys(CacheProviderType.Redis);
            Assert.Null(Redis.Get<string>(Key("get")));

            Service.Get();
            await CacheProxy.ClearAllKeysAsync(CacheProviderType.Redis);
            Assert.Null(Redis.Get<string>(Key("get")));
        }

        [Fact]
        public async Task DumpAllKeysToLog()
        {
            Service.Get();
            CacheProxy.DumpAllKeysToLog(CacheProviderType.Redis);
            await CacheProxy.DumpAllKeysToLogAsync(CacheProviderType.Redis);

            var line = string.Format("Key:{0}, Value:\"get1\"", Key("get"));
            // One matching line from each dump method.
            Assert.Equal(2, Appender.GetEvents().Count(x => x.RenderedMessage == line));
        }

        [Fact]
        public void RedisCacheProviderSync()
        {
            Assert.True(Redis.Store("a", 1));
            Assert.True(Redis.Store("b", 2, TimeSpan.FromSeconds(30)));
            Assert.True(Redis.StoreMany(new List<Tuple<string, int>> { Tuple.Create("c", 3) }));
            Assert.True(Redis.StoreMany(new List<Tuple<string, int>> { Tuple.Create("d", 4) }, TimeSpan.FromSeconds(30)));

            Assert.Equal(1, Redis.Get<int>("a"));
            Assert.Equal(new[] { 2, 3, 4 }, Redis.GetMany<int>(new[] { "b", "c", "d" }).Values);
            var database = Connection.GetDatabase(TestDatabase);
            // Only the stores given a TimeSpan put an expiry on their keys.
            Assert.Equal(new[] { false, true, false, true }, new[] { "a", "b", "c", "d" }.Select(x => database.KeyTimeToLive(x).HasValue));

            Redis.Invalidate("a");
            Redis.InvalidateMany(new[] { "b", "c" });
            // The constructor emptied the database, so "d" is the only key left after the
            // invalidations.
            Assert.Equal(new[] { "d" }, Redis.GetAllKeyAndValues().Select(x => x.Key));
        }

        [Fact]
        public async Task RedisCacheProviderAsync()
        {
            Assert.True(await Redis.StoreAsync("a", 1));
            Assert.True(await Redis.StoreAsync("b", 2, TimeSpan.FromSeconds(30)));
            Assert.True(await Redis.StoreManyAsync(new List<Tuple<string, int>> { Tuple.Create("c", 3) }));
            Assert.True(await Redis.StoreManyAsync(new List<Tuple<string, int>> { Tuple.Create("d", 4) }, TimeSpan.FromSeconds(30)));

            Assert.Equal(1, await Redis.GetAsync<int>("a"));
            Assert.Equal(new[] { 2, 3, 4 }, (await Redis.GetManyAsync<int>(new[] { "b", "c", "d" })).Values);
            var database = Connection.GetDatabase(TestDatabase);
            // The async stores follow the same rule: only b and d expire.
            Assert.Equal(new[] { false, true, false, true }, new[] { "a", "b", "c", "d" }.Select(x => database.KeyTimeToLive(x).HasValue));

            await Redis.InvalidateAsync("a");
            await Redis.InvalidateManyAsync(new[] { "b", "c" });
            Assert.Equal(new[] { "d" }, (await Redis.GetAllKeyAndValuesAsync()).Select(x => x.Key));
        }
    }
}
