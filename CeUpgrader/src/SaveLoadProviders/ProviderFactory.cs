/*
 * Creates database providers through their ILogger constructor and caches one instance per
 * provider type name, so repeated requests for a type return the same provider.
 */
using System;
using System.Collections.Generic;
using CeUpgrader.Logger;
using CeUpgrader.SaveLoadProviders.DB;
using CeUpgraderCommon;

namespace CeUpgrader.SaveLoadProviders
{
    public class ProviderFactory
    {
        private readonly LoggerFactory _loggerFactory;
        private readonly Type[] _ctorArgs = new[] { typeof(ILogger) };
        private readonly System.Reflection.BindingFlags _ctorFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        private Dictionary<string, DBProvider> _providers = new Dictionary<string, DBProvider>();

        public ProviderFactory(LoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }
        /// <summary>
        /// When a provider is already cached it is returned as is, and the logger passed on that
        /// call is unused.
        /// </summary>
        public T CreateProvider<T>(ILogger logger) where T : DBProvider
        {
            var providerType = typeof(T);

            if (_providers.TryGetValue(providerType.Name, out DBProvider value))
                return (T)value;

            // Looks for a public or non-public instance constructor taking an ILogger; a type
            // without one gets null here and Invoke throws.
            var loggerCtor = providerType.GetConstructor(_ctorFlags, null, _ctorArgs, null);

            // The new instance is cached under the type's short name before it is returned.
            var provider = (T)loggerCtor.Invoke(new object[] { logger });
            _providers.Add(providerType.Name, provider);
            return provider;
        }

        /// <summary>
        /// Builds a logger named after the provider type and delegates to the overload above; that
        /// logger is created even when a cached provider is returned.
        /// </summary>
        public T CreateProvider<T>() where T : DBProvider
        {
            var providerType = typeof(T);

            return CreateProvider<T>(_loggerFactory.CreateLogger(providerType.Name));
        }
    }
}
