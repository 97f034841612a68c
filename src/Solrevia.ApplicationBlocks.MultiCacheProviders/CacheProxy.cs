/*
 * Puts a cache in front of methods intercepted through Castle DynamicProxy, using a set of cache
 * providers keyed by CacheProviderType. For each call it builds a key from the config and the
 * invocation and reads the chosen provider. On a miss it runs the real method through
 * invocation.Proceed and stores the result with the config's TTL. There are three entry points: an
 * awaitable path for plain values, a blocking path with an optional forced refresh, and a path for
 * methods that return Task<T>. With MinimizeCacheMiss set, the cache read and the real call run
 * side by side. If an error occurs, each entry point runs the real method itself unless it has
 * already run.
 */
using Castle.DynamicProxy;
using Jil;
using log4net;
using Solrevia.ApplicationBlocks.MultiCacheProviders.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
	/// <summary>
	/// Holds no per-call state, so one instance can serve many intercepted calls; each Try method
	/// keeps its own flags in locals.
	/// </summary>
	public class CacheProxy : ICacheProxy
	{
		/// <summary>
		/// Every lookup uses the indexer, so a provider type that was not registered throws
		/// KeyNotFoundException inside the try and ends in the fallback path.
		/// </summary>
		protected IDictionary<CacheProviderType, ICacheProvider> CacheProviders;
		protected ILog Log { get; private set; }

		public CacheProxy(IDictionary<CacheProviderType, ICacheProvider> cacheProviders, ILog log)
		{
			CacheProviders = cacheProviders;
			Log = log;
		}

		public async Task<T> TryGetCacheAsync<T>(IMultiCacheProviderConfig attr, IInvocation invocation)
		{
			// Records whether the real method has been invoked, so the catch block does not invoke
			// it a second time.
			bool proceeded = false;
			try
			{
				// A disabled config skips the cache completely: no key is built, nothing is stored
				// and no hit or miss line is logged.
				if (attr.IsDisable)
				{
					proceeded = true;
					invocation.Proceed();
					return (T)invocation.ReturnValue;
				}
				Stopwatch stopWatch = Stopwatch.StartNew();
				T rtnValue = default(T);

				string key = attr.GetCacheKey(invocation);

                 EqualityComparer<T> equalityComparer = EqualityComparer<T>.Default;
                // A miss is detected by comparing with default(T), which is null for reference
                // types and 0 or false for value types. For example, a cached int 0 looks like a
                // miss, so the real method runs again on every call.
                T cacheMiss = default(T);
				if (!attr.MinimizeCacheMiss)
				{
					//normal objectcaching
					rtnValue = await CacheProviders[attr.CacheProvider].GetAsync<T>(key);

					if (equalityComparer.Equals(rtnValue, cacheMiss))
					{
						//cache miss, do the proxy call and store the value
						proceeded = true;
						invocation.Proceed();
						rtnValue = (T)invocation.ReturnValue;
						// The value is stored even when it equals default(T), and the call does
						// not wait for the store before returning.
						CacheProviders[attr.CacheProvider].Store(key, rtnValue, TimeSpan.FromSeconds(attr.TTLSec));
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCacheAsync key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCacheAsync key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
				else
				{
					//do the proxy call always in addition to checking the cache
					Task<T> cacheTask = CacheProviders[attr.CacheProvider].GetAsync<T>(key);
					// The real call runs on a thread-pool thread. Because the flag is set inside
					// the lambda, it only becomes true once that thread has started.
					Task<T> proxyTask = Task.Run(() =>
					{
						proceeded = true;
						invocation.Proceed();
						T proxyValue = (T)invocation.ReturnValue;
						CacheProviders[attr.CacheProvider].Store(key, proxyValue, TimeSpan.FromSeconds(attr.TTLSec));

						return proxyValue;
					});


					// WhenAny itself does not fault; it completes with whichever task finished
					// first. Reading .Result blocks the calling thread until then.
					Task<T> firstTaskToComplete = Task.WhenAny(cacheTask, proxyTask).Result;

					//Received response from cache, return imedeatly (quick that there be a value in the cache)
					rtnValue = firstTaskToComplete.IsFaulted ? default(T) : firstTaskToComplete.Result;
					// A hit requires the cache task to win and to return a non-default value. For
					// example, if the cache returns null after 2 ms and the real call takes 50 ms,
					// the code still waits the 50 ms and returns the real value. The same happens
					// when the cache task faulted.
					if (firstTaskToComplete == cacheTask && !equalityComparer.Equals(rtnValue, cacheMiss))
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCacheAsync key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else //proxy call finished first
					{
						// GetAwaiter().GetResult() rethrows the real method's own exception rather
						// than an AggregateException, so the catch block sees it directly.
						rtnValue = proxyTask.GetAwaiter().GetResult();
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCacheAsync key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
			}
			catch (Exception)
			{
				string attrJsonVal = "NA";
				try
				{
					//try and log attr as json
					if (attr != null)
					{
						attrJsonVal = JSON.Serialize<IMultiCacheProviderConfig>(attr);
					}
				}
				catch (Exception)
				{
					Log.ErrorFormat("Exception Calling TryGetCacheAsync cacheKey:{1} Error trying to Serialize IMultiCacheProviderConfig");
				}
				// The key is computed again here because the local key variable is out of scope in
				// the catch block.
				Log.ErrorFormat("Exception Calling TryGetCacheAsync cacheKey:{1} MultiCacheProviderAttribute:{0}", attrJsonVal, attr.GetCacheKey(invocation));
				// If the real method never ran, it runs now and its value is returned. If it ran
				// but produced a null ReturnValue, the original exception is rethrown. Otherwise
				// the real result is returned even though a later step, such as storing, failed.
				if (!proceeded)
				{
					invocation.Proceed();
				}
				else if (invocation.ReturnValue == null)
				{
					throw;
				}
				return (T)invocation.ReturnValue;
			}
		}

		/// <summary>
		/// Blocking counterpart of TryGetCacheAsync that adds forceRefresh; it follows the same hit
		/// and miss rules and uses the same fallback.
		/// </summary>
		public T TryGetCache<T>(IMultiCacheProviderConfig attr, IInvocation invocation, bool forceRefresh = false)
		{
			bool proceeded = false;
			try
			{
				if (attr.IsDisable)
				{
					proceeded = true;
					invocation.Proceed();
					return (T)invocation.ReturnValue;
				}
				Stopwatch stopWatch = Stopwatch.StartNew();
				T rtnValue = default(T);

				string key = attr.GetCacheKey(invocation);

                 EqualityComparer<T> equalityComparer = EqualityComparer<T>.Default;
                T cacheMiss = default(T);

				// A forced refresh never reads the cache. It always calls the real method and
				// overwrites the entry, even when the new value is default(T).
				if (forceRefresh)
				{
					//force the sync proxy call and update the cache
					proceeded = true;
					invocation.Proceed();
					rtnValue = (T)invocation.ReturnValue;

					CacheProviders[attr.CacheProvider].Store(key, rtnValue, TimeSpan.FromSeconds(attr.TTLSec));
					stopWatch.Stop();
					Log.InfoFormat("Cache Refreshed -> forceRefresh=true, ElapsedMillis:{4}, TryGetCache key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					return rtnValue;
				}

				// Here the provider's synchronous Get is used, unlike the async method, which
				// awaits GetAsync.
				if (!attr.MinimizeCacheMiss)
				{
					//normal objectcaching
					rtnValue = CacheProviders[attr.CacheProvider].Get<T>(key);

					if (equalityComparer.Equals(rtnValue, cacheMiss))
					{
						//cache miss, do the proxy call and store the value
						proceeded = true;
						invocation.Proceed();
						rtnValue = (T)invocation.ReturnValue;
						CacheProviders[attr.CacheProvider].Store(key, rtnValue, TimeSpan.FromSeconds(attr.TTLSec));
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCache key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCache key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
				else
				{
					//do the proxy call always in addition to checking the cache
					Task<T> cacheTask = CacheProviders[attr.CacheProvider].GetAsync<T>(key);
					Task<T> proxyTask = Task.Run(() =>
					{
						proceeded = true;
						invocation.Proceed();
						T proxyValue = (T)invocation.ReturnValue;
						CacheProviders[attr.CacheProvider].Store(key, proxyValue, TimeSpan.FromSeconds(attr.TTLSec));

						return proxyValue;
					});


					// The caller's thread blocks on both racing tasks, because this method has no
					// await.
					Task<T> firstTaskToComplete = Task.WhenAny(cacheTask, proxyTask).Result;

					//Received response from cache, return imedeatly (quick that there be a value in the cache)
					rtnValue = firstTaskToComplete.IsFaulted ? default(T) : firstTaskToComplete.Result;
					if (firstTaskToComplete == cacheTask && !equalityComparer.Equals(rtnValue, cacheMiss))
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCache key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else //proxy call finished first
					{
						rtnValue = proxyTask.GetAwaiter().GetResult();
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCache key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
			}
			catch (Exception)
			{
				string attrJsonVal = "NA";
				try
				{
					//try and log attr as json
					if (attr != null)
					{
						attrJsonVal = JSON.Serialize<IMultiCacheProviderConfig>(attr);
					}
				}
				catch (Exception)
				{
					Log.ErrorFormat("Exception Calling TryGetCache cacheKey:{1} Error trying to Serialize IMultiCacheProviderConfig");
				}
				Log.ErrorFormat("Exception Calling TryGetCache cacheKey:{1} MultiCacheProviderAttribute:{0}", attrJsonVal, attr.GetCacheKey(invocation));
				if (!proceeded)
				{
					invocation.Proceed();
				}
				else if (invocation.ReturnValue == null)
				{
					throw;
				}
				return (T)invocation.ReturnValue;
			}
		}

		/// <summary>
		/// For intercepted methods that return Task&lt;T&gt;, ReturnValue is the task itself. It is
		/// awaited, and the unwrapped T is cached, not the task.
		/// </summary>
		public async Task<T> TryGetCacheForTask<T>(IMultiCacheProviderConfig attr, IInvocation invocation, bool forceRefresh = false)
		{
			bool proceeded = false;
			// Keeps the task produced by the real method so the catch block can await that same
			// task instead of calling the method again.
			Task<T> proxyCall = null;
			try
			{
				if (attr.IsDisable)
				{
					proceeded = true;
					invocation.Proceed();
					// Assigning inside the await captures the task before awaiting it, so if the
					// task faults the catch block can still await it.
					return await (proxyCall = (Task<T>)invocation.ReturnValue);
				}
				Stopwatch stopWatch = Stopwatch.StartNew();
				T rtnValue = default(T);

				string key = attr.GetCacheKey(invocation);

                 EqualityComparer<T> equalityComparer = EqualityComparer<T>.Default;
                T cacheMiss = default(T);

				if (forceRefresh)
				{
					//force the proxy call and update the cache
					proceeded = true;
					invocation.Proceed();
					// The cache is written only after the task completes successfully; if it
					// faults, the entry is left unchanged.
					rtnValue = await (proxyCall = (Task<T>)invocation.ReturnValue);

					CacheProviders[attr.CacheProvider].Store(key, rtnValue, TimeSpan.FromSeconds(attr.TTLSec));
					stopWatch.Stop();
					Log.InfoFormat("Cache Refreshed -> forceRefresh=true, ElapsedMillis:{4}, TryGetCacheForTask key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					return rtnValue;
				}

				if (!attr.MinimizeCacheMiss)
				{
					//normal objectcaching
					rtnValue = CacheProviders[attr.CacheProvider].Get<T>(key);

					if (equalityComparer.Equals(rtnValue, cacheMiss))
					{
						//cache miss, do the proxy call and store the value
						proceeded = true;
						invocation.Proceed();
						rtnValue = await (proxyCall = (Task<T>)invocation.ReturnValue);
						CacheProviders[attr.CacheProvider].Store(key, rtnValue, TimeSpan.FromSeconds(attr.TTLSec));
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCacheForTask key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCacheForTask key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
				else
				{
					//do the proxy call always in addition to checking the cache
					Task<T> cacheTask = CacheProviders[attr.CacheProvider].GetAsync<T>(key);
					Task<T> proxyTask = Task.Run(() =>
					{
						proceeded = true;
						invocation.Proceed();
						// .Result blocks a pool thread until the real method's task finishes and
						// wraps any failure in an AggregateException.
						T proxyValue = (proxyCall = (Task<T>)invocation.ReturnValue).Result;

						CacheProviders[attr.CacheProvider].Store(key, proxyValue, TimeSpan.FromSeconds(attr.TTLSec));

						return proxyValue;
					});


					Task<T> firstTaskToComplete = Task.WhenAny(cacheTask, proxyTask).Result;

					//Received response from cache, return imedeatly (quick that there be a value in the cache)
					rtnValue = firstTaskToComplete.IsFaulted ? default(T) : firstTaskToComplete.Result;
					if (firstTaskToComplete == cacheTask && !equalityComparer.Equals(rtnValue, cacheMiss))
					{
						stopWatch.Stop();
						Log.InfoFormat("Cache Hit, ElapsedMillis:{4}, TryGetCacheForTask key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					else //proxy call finished first
					{
						// .Result here rethrows a failure as an AggregateException, unlike the
						// GetAwaiter().GetResult() used in the other two methods.
						rtnValue = proxyTask.Result;
						stopWatch.Stop();
						Log.InfoFormat("Cache Miss, ElapsedMillis:{4}, TryGetCacheForTask key:{0}, Config.TTLSec:{1}, Config.MinimizeCacheMiss:{2}, Config.VaryByParamsType:{3} ", key, attr.TTLSec, attr.MinimizeCacheMiss, attr.VaryByParamsType, stopWatch.ElapsedMilliseconds);
					}
					return rtnValue;
				}
			}
			catch (Exception)
			{
				string attrJsonVal = "NA";
				try
				{
					//try and log attr as json
					if (attr != null)
					{
						attrJsonVal = JSON.Serialize<IMultiCacheProviderConfig>(attr);
					}
				}
				catch (Exception)
				{
					Log.ErrorFormat("Exception Calling TryGetCache TryGetCacheForTask:{1} Error trying to Serialize IMultiCacheProviderConfig");
				}
				Log.ErrorFormat("Exception Calling TryGetCacheForTask cacheKey:{1} MultiCacheProviderAttribute:{0}", attrJsonVal, attr.GetCacheKey(invocation));
				// The fallback awaits a task rather than reading a value. If the real method was
				// never called, it is called now. If it was called but no task was captured, the
				// exception is rethrown. Otherwise the captured task is awaited, which rethrows
				// that task's own fault if it failed.
				if (!proceeded)
				{
					invocation.Proceed();
					proxyCall = (Task<T>)invocation.ReturnValue;
				}
				else if (proxyCall == null)
				{
					throw;
				}
				return await proxyCall;
			}
		}

		/// <summary>
		/// Removes every key from the single provider registered for the given type; other
		/// providers are left untouched.
		/// </summary>
		public async Task ClearAllKeysAsync(CacheProviderType cacheProvider)
		{
			await CacheProviders[cacheProvider].ClearAllKeysAsync();
		}

		public void ClearAllKeys(CacheProviderType cacheProvider)
		{
			CacheProviders[cacheProvider].ClearAllKeys();
		}

		/// <summary>
		/// Writes one info line per entry, with each value formatted through the log's string
		/// conversion.
		/// </summary>
		public async Task DumpAllKeysToLogAsync(CacheProviderType cacheProvider)
		{
			var keys = await CacheProviders[cacheProvider].GetAllKeyAndValuesAsync();
			foreach (var key in keys)
			{
				Log.InfoFormat("Key:{0}, Value:{1}", key.Key, key.Value);
			}
		}

		/// <summary>
		/// Blocking variant that reads every key and value from the provider before logging any of
		/// them.
		/// </summary>
		public void DumpAllKeysToLog(CacheProviderType cacheProvider)
		{
			var keys = CacheProviders[cacheProvider].GetAllKeyAndValues();
			foreach (var key in keys)
			{
				Log.InfoFormat("Key:{0}, Value:{1}", key.Key, key.Value);
			}
		}
        
        /// <summary>
        /// True only for the closed generic Task&lt;T&gt;. For example, Task&lt;int&gt; gives true,
        /// while a non-generic Task or any other return type gives false. Callers can use this to
        /// pick TryGetCacheForTask.
        /// </summary>
        public static bool IsReturnTypeTask(MethodInfo methodInfo)
        {
            var type = methodInfo.ReturnType;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>);
        }
    }
}
