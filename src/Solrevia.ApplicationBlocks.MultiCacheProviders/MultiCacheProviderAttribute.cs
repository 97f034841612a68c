/*
 * Marks methods for caching and builds the cache key for an intercepted call from the attribute's
 * settings. The constructor lower-cases and stores the key parts. GetCacheKey and GetCacheKeyRaw
 * then join a prefix, the key and, depending on VaryByParamsType, the call's arguments serialized
 * with Jil. When no prefix was given, the first key request fills it from the target type's full
 * name, so later keys built by the same instance reuse that prefix.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Castle.DynamicProxy;
using Jil;
using Solrevia.ApplicationBlocks.MultiCacheProviders.Interfaces;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MultiCacheProviderAttribute : Attribute ,IMultiCacheProviderConfig
    {
     

        /// <summary>
        /// Through CallerMemberName, key defaults to the name of the method the attribute is
        /// applied to; ttlSec defaults to 60 and the provider to Redis.
        /// </summary>
        public MultiCacheProviderAttribute([CallerMemberName]string key = "",
            string keyPrefix = null, string KeySufix="", int ttlSec = 60,
            CacheProviderType cacheProvider = CacheProviderType.Redis, 
            VaryByParamsType varyByParamsType = VaryByParamsType.None, 
            bool minimizeCacheMiss = false,
            bool isDisable = false)
        {
            // An explicitly empty key is rejected because every generated key embeds it.
            if (string.IsNullOrEmpty(key))
            {
                throw new InvalidOperationException("Prop key can´t be null");
            }

            Key = key.ToLower();

            // A null or empty prefix leaves KeyPrefix null so the key builders can fill it from
            // the target type; a null suffix acts as empty when concatenated.
            if (!string.IsNullOrEmpty(keyPrefix))
            {
                KeyPrefix = keyPrefix.ToLower();
            }

            if (!string.IsNullOrEmpty(KeySufix))
            {
                this.KeySufix = KeySufix.ToLower();
            }

            TTLSec = ttlSec;
            CacheProvider = cacheProvider;
            VaryByParamsType = varyByParamsType;
            MinimizeCacheMiss = minimizeCacheMiss;
            IsDisable = isDisable;
        }


        protected virtual string Key { get;private set; }

        protected virtual string KeyPrefix { get; private set; }

        protected virtual string KeySufix { get; private set; }

        public virtual int TTLSec { get; set; }

        public virtual CacheProviderType CacheProvider { get; private set; }

        public virtual VaryByParamsType VaryByParamsType { get; private set; }

        public virtual bool MinimizeCacheMiss { get; private set; }

        public virtual bool IsDisable { get; private set; }

        /// <summary>
        /// Same layout as the All case of GetCacheKey but with the unhashed argument JSON, and any
        /// VaryByParamsType other than None includes every argument. E.g. prefix app.svc, key
        /// getuser and args (5, "A") give app.svc_getuser_args_5::"a".
        /// </summary>
        public virtual string GetCacheKeyRaw(IInvocation invocation)
        {
            if (string.IsNullOrWhiteSpace(KeyPrefix))
            {
                KeyPrefix = invocation.TargetType.FullName;
            }

            if (this.VaryByParamsType != VaryByParamsType.None)
            {
                var arguments = invocation.Arguments.Select(x => JSON.SerializeDynamic(x)).ToArray();

                var argumentsRaw = string.Join("::", arguments);

                var argumentHash = KeySufix + argumentsRaw;

                return $"{KeyPrefix}_{Key}_args_{argumentHash}".ToLower();
            }

            return $"{KeyPrefix}_{Key}".ToLower();
        }

        public virtual string GetCacheKey(IInvocation invocation)
        {
            if (string.IsNullOrWhiteSpace(KeyPrefix))
            {
                KeyPrefix = invocation.TargetType.FullName;
            }

            // None gives prefix_key only, e.g. app.userservice_getuser, so calls with any argument
            // values share one entry.
            if (VaryByParamsType == VaryByParamsType.None)
            {
                return $"{KeyPrefix}_{Key}".ToLower();
            }
            else if (VaryByParamsType == VaryByParamsType.All)
            {
                var arguments = invocation.Arguments.Select(x => JSON.SerializeDynamic(x)).ToArray();

                // Arguments are JSON-serialized by runtime type, joined with :: and passed to
                // CrypterHelper.CalculateMD5Hash; the suffix is prepended to its result.
                var argumentsHash = CrypterHelper.CalculateMD5Hash(string.Join("::", arguments));

                var argumentHash = KeySufix + argumentsHash;

                return $"{KeyPrefix}_{Key}_args_{argumentHash}".ToLower();
            }
            else if (VaryByParamsType == VaryByParamsType.Annotated)
            {
                
                // One flag per declared parameter, true when it carries CacheParamAttribute;
                // indexes line up with invocation.Arguments, so only flagged arguments feed the
                // key, in declaration order and unhashed.
                var parameters = invocation.MethodInvocationTarget.GetParameters().Select(x=>x.CustomAttributes.Any(y=>y.AttributeType==typeof(CacheParamAttribute))).ToArray();

                var listParams=new System.Collections.Generic.List<object>();
                for (var i = 0; i < invocation.Arguments.Length; i++)
                {
                    if(parameters[i])
                        listParams.Add(invocation.Arguments[i]);
                }

                var arguments = string.Join("::", listParams.Select(x => JSON.SerializeDynamic(x)));
                var argumentHash = KeySufix + arguments;

                return $"{KeyPrefix}_{Key}_args_{argumentHash}".ToLower();
            }
            // Any other VaryByParamsType value yields null.
            return null;
        }
    }

    /// <summary>
    /// Marker placed on a parameter to include its argument in the key when VaryByParamsType is
    /// Annotated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class CacheParamAttribute : Attribute
    {
        public CacheParamAttribute()
        {
        }
    }
}
