/*
 * Castle DynamicProxy interceptor that routes calls to methods carrying
 * MultiCacheProviderAttribute through CacheProxy. A call runs the real method directly in four
 * cases: the attribute is absent, the attribute is disabled on the method, the
 * DisableAllMultiCacheProviderInterceptor app setting disables caching globally, or the method
 * returns void. Otherwise the interceptor picks CacheProxy.TryGetCache or TryGetCacheForTask by
 * return type, closes it over the result type by reflection and stores its result as the call's
 * return value. Any exception is logged and rethrown.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using log4net;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    public class MultiCacheProviderInterceptor : IInterceptor
    {
        /// <summary>
        /// Passed on to CacheProxy with every cached call; its effect is decided there.
        /// </summary>
        public bool ForceRefreshCache = false;

        protected CacheProxy CacheProxy { get; set; }

        protected ILog Log { get; private set; }

        protected bool DisableAll { get; private set; }


        public MultiCacheProviderInterceptor(CacheProxy cacheProxy, ILog log)
        {
            CacheProxy = cacheProxy;
            Log = log;
            var disableAll = false;
            // A missing or unparsable setting leaves the result false, so caching stays on; the
            // value is read once per interceptor instance.
            bool.TryParse(ConfigurationManager.AppSettings["DisableAllMultiCacheProviderInterceptor"], out disableAll);
            DisableAll = disableAll;
        }

        public void Intercept(IInvocation invocation)
        {
            try
            {
                // Looked up on the implementation method rather than the proxied interface method,
                // with inherited attributes included; only the first match is used.
                var multiCacheProviderAttribute =
                    invocation.MethodInvocationTarget.GetCustomAttributes(typeof(MultiCacheProviderAttribute), true).FirstOrDefault() as
                        MultiCacheProviderAttribute;
                if (multiCacheProviderAttribute == null)
                {
                    Log.InfoFormat("No MultiCacheProviderAttribute found for Class:{0}, Operation:{1}",
                        invocation.TargetType, invocation.MethodInvocationTarget);
                    invocation.Proceed();
                    return;
                }

                if (multiCacheProviderAttribute.IsDisable)
                {
                    Log.InfoFormat("MultiCacheProviderAttribute Is Disable Class:{0}, Operation:{1}",
                        invocation.TargetType, invocation.MethodInvocationTarget);
                    invocation.Proceed();
                    return;
                }

                if (DisableAll)
                {
                    Log.InfoFormat(
                        "All MultiCacheProviderAttribute Is Disable, check DisableAllMultiCacheProviderInterceptor app settings key, Class:{0}, Operation:{1}",
                        invocation.TargetType, invocation.MethodInvocationTarget);
                    invocation.Proceed();
                    return;
                }


                // Void methods have nothing to cache and run directly.
                if (invocation.Method.ReturnType != typeof(void))
                {
                    Log.InfoFormat("Cache config found for Class:{0}, Operation:{1}",
                        invocation.TargetType, invocation.MethodInvocationTarget);

                    if (!CacheProxy.IsReturnTypeTask(invocation.Method))
                    {
                        var returnType = invocation.Method.ReturnType;

                        var cacheMi = typeof(CacheProxy).GetMethod("TryGetCache");
                        var genCacheMi = cacheMi.MakeGenericMethod(returnType);

                        // DoNotWrapExceptions lets exceptions thrown inside TryGetCache reach the
                        // catch below as themselves rather than wrapped in
                        // TargetInvocationException.
                        var myCache = genCacheMi.Invoke(CacheProxy, BindingFlags.DoNotWrapExceptions, null,
                            new object[] { multiCacheProviderAttribute, invocation, ForceRefreshCache }, null);

                        invocation.ReturnValue = myCache;
                    }
                    else
                    {
                        // E.g. Task<string> gives string, so TryGetCacheForTask<string> is
                        // invoked; a non-generic return type comes back unchanged.
                        var returnType = GetReturnGenricTypeWithoutTask(invocation.Method);

                        var tryGetCacheTask = typeof(CacheProxy).GetMethod("TryGetCacheForTask");
                        // The Invoke below passes no DoNotWrapExceptions flag, so an exception
                        // thrown synchronously by TryGetCacheForTask arrives wrapped in
                        // TargetInvocationException.
                        var genTryGetCacheTask = tryGetCacheTask.MakeGenericMethod(returnType);

                        //Task<string>
                        var myTaskCache = genTryGetCacheTask.Invoke(CacheProxy,
                            new object[] { multiCacheProviderAttribute, invocation, ForceRefreshCache });

                        invocation.ReturnValue = myTaskCache;
                    }
                }
                else
                {
                    Log.InfoFormat("No cache config found for Class:{0}, Operation:{1}", invocation.TargetType,
                        invocation.MethodInvocationTarget);
                    invocation.Proceed();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error MultiCacheProviderInterceptor Getting Cache", e);
                // Rethrows the same exception with its original stack trace after logging.
                throw;
            }
        }


        //Task get generic Type Return as string  Task<result as string> Async
        private Type GetReturnGenricTypeWithoutTask(MethodInfo methodInfo)
        {
            var t = methodInfo.ReturnType;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>))
            {
                t = t.GetGenericArguments()[0];
            }
            return t;
        }

        /// <summary>
        /// True when the method carries AsyncStateMachineAttribute, which methods declared async
        /// have.
        /// </summary>
        private static bool IsAsyncInvocation(MethodInfo methodInfo)
        {
            var type = typeof(System.Runtime.CompilerServices.AsyncStateMachineAttribute);
            var attrib = methodInfo.GetCustomAttribute(type);
            return !(attrib == null);
        }
    }
}
