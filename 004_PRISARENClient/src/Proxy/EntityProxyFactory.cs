namespace PRISAREN.Client.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Threading;
    using PRISAREN.Client.Configuration;
    using PRISAREN.Client.Framework;

    /// <summary>
    /// This class contains the methods to generate a proxy type for entity type.
    /// </summary>
    public class EntityProxyFactory
    {
        /// <summary>
        /// Lock object for proxy type creation.
        /// </summary>
        private static object _lockObject = new object();

        /// <summary>
        /// singleton instance for the class EntityProxyFactory
        /// </summary>
        private static EntityProxyFactory _instance;
        
        /// <summary>
        /// Type map lock to control the read and write to the map.
        /// </summary>
        private static readonly ReaderWriterLockSlim _typeMapLock = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Lazy singleton that uses a double-checked lock on _lockObject.
        /// </summary>
        public static EntityProxyFactory GetInstance()
        {
           if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new EntityProxyFactory();
                    }
                }
            }
           return _instance;
        }
        /// <summary>
        /// Dynamic assembly Dictionary with key as the assembly type as key 
        /// and the module builder as its value.
        /// </summary>
        private Dictionary<Assembly, ModuleBuilder> _moduleBuilders = new Dictionary<Assembly, ModuleBuilder>();

        /// <summary>
        /// proxy text info dictionary with key as the client entity type and value as proxy type.
        /// </summary>
        private Dictionary<DataSetConfiguration, EntityProxyInfo> _proxyInfos = new Dictionary<DataSetConfiguration, EntityProxyInfo>();

        /// <summary>
        /// Prevents a default instance of the <see cref="EntityProxyFactory"/> class from being created. 
        /// </summary>
        private EntityProxyFactory()
        {
        }

        /// <summary>
        /// looking for a proxy type defined in this assembly, if not existing, crate a new module
        /// </summary>
        /// <param name="typeConfiguration"></param>
        /// <returns></returns>
        private ModuleBuilder GetDynamicModule(DataSetConfiguration typeConfiguration)
        {
            // One dynamic module per model assembly, so proxies for all types from that assembly
            // share it.
            var assembly = typeConfiguration.ModelType.Assembly();
            ModuleBuilder moduleBuilder;
            if (!_moduleBuilders.TryGetValue(assembly, out moduleBuilder))
            {
                AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(String.Format(CultureInfo.InvariantCulture, "EntityProxies-{0}", assembly.FullName))
                {
                    Version = new Version(1, 0, 0, 0)
                }, AssemblyBuilderAccess.Run);
                moduleBuilder = assemblyBuilder.DefineDynamicModule("EntityProxyModule");
                _moduleBuilders.Add(assembly, moduleBuilder);
            }
            return moduleBuilder;
        }

        /// <summary>
        /// On a cache hit, the entry is checked against the configuration's model type. On a miss,
        /// the upgradeable lock lets only one thread create proxies at a time, while readers can
        /// still look up existing ones.
        /// </summary>
        internal EntityProxyInfo GetProxyType(DataSetConfiguration configuration)
        {
            EntityProxyInfo proxyType = null;
            if (TryGetProxyType(configuration, out proxyType))
            {
                // A cached null is not rebuilt. The creation path finds the same entry and returns
                // null as well.
                if (proxyType != null)
                {
                    proxyType.ValidateType(configuration);
                    return proxyType;
                }
            }

            _typeMapLock.EnterUpgradeableReadLock();
            try
            {
                return TryCreateProxyType(configuration);
            }
            finally
            {
                _typeMapLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Try to get the proxy type.
        /// </summary>
        /// <param name="typeConfiguration">The entity type.</param>
        /// <param name="proxyTypeInfo">Out parameter proxy type.</param>
        /// <returns>Returns true if the entity proxy type exists, false otherwise.</returns>
        internal bool TryGetProxyType(DataSetConfiguration typeConfiguration, out EntityProxyInfo proxyTypeInfo)
        {
            _typeMapLock.EnterReadLock();
            try
            {
                return _proxyInfos.TryGetValue(typeConfiguration, out proxyTypeInfo);
            }
            finally
            {
                _typeMapLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Create a new proxy type for an entity.
        /// </summary>
        /// <param name="typeConfiguration">The configuration of the entity type for which to generate the proxy implementation.</param>
        /// <returns>Generated entity proxy type information.</returns>
        private EntityProxyInfo TryCreateProxyType(DataSetConfiguration typeConfiguration)
        {
            EntityProxyInfo proxyTypeInfo;

            // Checked again because another thread may have stored the proxy between the read lock
            // and the upgradeable lock.
            if (!_proxyInfos.TryGetValue(typeConfiguration, out proxyTypeInfo))
            {
                if (CanProxyType(typeConfiguration.ModelType))
                {
                    try
                    {
                        proxyTypeInfo = EntityProxyFactory.BuildType(GetDynamicModule(typeConfiguration), typeConfiguration);
                        // ReaderWriterLockSlim allows the write lock here only because the
                        // upgradeable lock is already held. The write lock covers just the store,
                        // not the build.
                        _typeMapLock.EnterWriteLock();
                        try
                        {
                            _proxyInfos[typeConfiguration] = proxyTypeInfo;
                        }
                        finally
                        {
                            _typeMapLock.ExitWriteLock();
                        }
                    }
                    catch
                    {
                        // Something went wrong - discard the module builder.
                        // This could potentially cause a memory leak since the module will hang around until the assembly is unloaded.
                        this.DiscardDynamicModule(typeConfiguration.ModelType);
                        // The module is dropped so the next attempt starts with a new dynamic
                        // assembly. A bare throw keeps the original exception and stack.
                        throw;
                    }
                }
            }
            
            return proxyTypeInfo;
        }

        /// <summary>
        /// Generates the proxy type.
        /// </summary>
        /// <param name="moduleBuilder">The module in which type should be built.</param>
        /// <param name="typeConfiguration">The configuration of the entity type for which to generate the proxy implementation.</param>
        /// <returns>The dynamically created proxy type.</returns>
        private static EntityProxyInfo BuildType(ModuleBuilder moduleBuilder,DataSetConfiguration typeConfiguration)
        {
            EntityProxyBuilder builder = new EntityProxyBuilder(typeConfiguration);

            Type proxyType = builder.CreateType(moduleBuilder);
            // When the builder produces no type, the result is null, and that null is what gets
            // cached.
            return (proxyType != null) ? new EntityProxyInfo(proxyType, typeConfiguration, typeConfiguration.ModelType) : null;
        }

        /// <summary>
        /// Discard the module builder for this type.
        /// </summary>
        /// <param name="entityType">The entity type.</param>
        private void DiscardDynamicModule(Type entityType)
        {
            // Keyed by the model type's assembly, as in GetDynamicModule.
            this._moduleBuilders.Remove(entityType.Assembly());
        }

        /// <summary>
        /// Determines whether we can create a proxy for the given type.
        /// </summary>
        /// <param name="entityType">The entity type.</param>
        /// <returns>If we can create a proxy for the given type.</returns>
        private bool CanProxyType(Type entityType)
        {
            return true;
        }
    }
}
