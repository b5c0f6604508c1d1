/*
 * Singleton that turns class names into Types, public methods and service objects through
 * reflection. It caches loaded assemblies, resolved types, methods per type and registered
 * instances. Each cache has its own ReaderWriterLockSlim: lookups hold an upgradeable read lock
 * and upgrade to a write lock only to insert. GetService prefers an instance registered for the
 * exact type and otherwise constructs a new one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;

namespace PRISAREN.Common.Framework
{
    public class TypeManager
    {
        private static object _instanceLock = new object();
        private static TypeManager _instance;

     

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two first callers from creating two instances.
        /// </summary>
        public static TypeManager GetInstance()
        {
            if(_instance == null)
            {
                lock (_instanceLock)
                {
                    if(_instance == null)
                    {
                        _instance = new TypeManager();
                    }
                }
            }
            return _instance;
        }
        private readonly ReaderWriterLockSlim rwClientSockets = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim rwServiceTypes = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim rwAssemblies = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim rwServiceMethods = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim rwServiceInstances = new ReaderWriterLockSlim();

        private TypeManager()
        {

        }

        private Dictionary<string, Assembly> _assemblies;

        /// <summary>
        /// The second null check runs under the write lock, so racing first callers create only one
        /// dictionary; later calls return it without locking. When this runs while the same lock is
        /// held as an upgradeable read, entering the write lock is an upgrade and is allowed.
        /// </summary>
        public Dictionary<string, Assembly> Assemblies
        {
            get
            {
                if (_assemblies == null)
                {
                    rwAssemblies.EnterWriteLock();
                    if(_assemblies == null)
                    {
                        _assemblies = new Dictionary<string, Assembly>();
                    }
                    rwAssemblies.ExitWriteLock();
                }
                return _assemblies;
            }
        }

        private Dictionary<string, Type> _serviceTypes;
        /// <summary>
        /// Lazily created the same way as Assemblies.
        /// </summary>
        public Dictionary<string, Type> ServiceTypes
        {
            get
            {
                if(_serviceTypes == null)
                {
                    rwServiceTypes.EnterWriteLock();
                    if (_serviceTypes == null)
                    {
                        _serviceTypes = new Dictionary<string, Type>();
                    }
                    rwServiceTypes.ExitWriteLock();
                }

                return _serviceTypes;
            }
        }
        private Dictionary<Type, object> _serviceInstance;
        /// <summary>
        /// Lazily created the same way as Assemblies.
        /// </summary>
        public Dictionary<Type, object> ServiceInstance
        {
            get
            {
                if (_serviceInstance == null)
                {
                    rwServiceInstances.EnterWriteLock();
                    if (_serviceInstance == null)
                    {
                        _serviceInstance = new Dictionary<Type, object>();
                    }
                    rwServiceInstances.ExitWriteLock();
                }

                return _serviceInstance;
            }
        }



        /// <summary>
        /// Resolved types are cached by the full className string. A name that resolves to null is
        /// not cached, so it is looked up again on every call. Only one thread can hold the
        /// upgradeable lock at a time, so concurrent lookups, including LoadClass, run one after
        /// another.
        /// </summary>
        private Type GetServiceType(string className)
        {
            rwServiceTypes.EnterUpgradeableReadLock();
            try
            {
                if (!ServiceTypes.ContainsKey(className))
                {
                    var type = LoadClass(className);
                    if (type != null)
                    {
                        rwServiceTypes.EnterWriteLock();
                        ServiceTypes[className] = type;
                        rwServiceTypes.ExitWriteLock();
                    }
                    return type;
                }
                return ServiceTypes[className];
            }
            catch
            {
                throw;
            }
            finally
            {
                rwServiceTypes.ExitUpgradeableReadLock();
            }
            
        }

        /// <summary>
        /// A name with no ~ goes to Type.GetType. Assembly~Namespace.Type loads the named assembly
        /// and asks it for the type. Two or more ~ separators give null.
        /// </summary>
        public Type LoadClass(string className)
        {
            var names = className.Split('~');
            
            if (names.Length < 2)
            {
                return Type.GetType(className);
            }
            else if(names.Length == 2)
            {
                Assembly assembly = GetAssembly(names[0]);
                if(assembly != null)
                    return assembly.GetType(names[1]);
            }
            return null;
        }

        /// <summary>
        /// Assembly.Load throws when the assembly cannot be found; the exception propagates after
        /// the finally block releases the lock.
        /// </summary>
        private Assembly GetAssembly(string assemblyName)
        {

            rwAssemblies.EnterUpgradeableReadLock();
            try
            {
                if (!Assemblies.ContainsKey(assemblyName))
                {
                    Assembly result = System.Reflection.Assembly.Load(assemblyName);
                    if (result != null)
                    {
                        rwAssemblies.EnterWriteLock();
                        Assemblies[assemblyName] = result;
                        rwAssemblies.ExitWriteLock();
                    }
                    return result;
                }
                return Assemblies[assemblyName];
            }
            catch
            {
                throw;
            }
            finally
            {
                rwAssemblies.ExitUpgradeableReadLock();
            }
        }

        private Dictionary<Type, Dictionary<string, MethodInfo>> _serviceMethods;

        /// <summary>
        /// Lazily created the same way as Assemblies.
        /// </summary>
        public Dictionary<Type, Dictionary<string, MethodInfo>> ServiceMethods
        {
            get
            {
                if (_serviceMethods == null)
                {
                    rwServiceMethods.EnterWriteLock();
                    if(_serviceMethods == null)
                    {
                        _serviceMethods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
                    }
                    rwServiceMethods.ExitWriteLock();
                }
                return _serviceMethods;
            }
        }

        /// <summary>
        /// Returns null when the class cannot be resolved or has no public method of that name.
        /// Type.GetMethod(string) throws AmbiguousMatchException when the name is overloaded. A
        /// method that is not found is not cached, but the per-type dictionary is still created.
        /// </summary>
        public MethodInfo GetServiceMethod(string className, string methodname)
        {
            MethodInfo method = null;
            var serviceType = GetServiceType(className);
            if (serviceType!=null)
            {
                try
                {
                    rwServiceMethods.EnterUpgradeableReadLock();
                    if (!ServiceMethods.ContainsKey(serviceType))
                    {
                        rwServiceMethods.EnterWriteLock();
                        ServiceMethods[serviceType] = new Dictionary<string, MethodInfo>();
                        rwServiceMethods.ExitWriteLock();
                    }
                   
                    if (!ServiceMethods[serviceType].ContainsKey(methodname))
                    {
                        method = serviceType.GetMethod(methodname);
                        if (method != null)
                        {
                            rwServiceMethods.EnterWriteLock();
                            ServiceMethods[serviceType][methodname] = method;
                            rwServiceMethods.ExitWriteLock();
                        }
                    }
                    else
                        method = ServiceMethods[serviceType][methodname];

                }
                catch
                {
                    throw;
                }
                finally
                {
                    rwServiceMethods.ExitUpgradeableReadLock();
                }
            }
            return method;
        }

        /// <summary>
        /// A registered instance is shared between callers. Otherwise, Activator.CreateInstance
        /// builds a new object with the type's parameterless constructor on each call. A type that
        /// cannot be resolved gives null.
        /// </summary>
        public object GetService(string className)
        {
            var type = GetServiceType(className);
            var serviceInstance = GetServiceInstance(type);
            if (serviceInstance != null)
                return serviceInstance;
            if (type != null)
            {
                return Activator.CreateInstance(type);
            }
            return null;
        }

        /// <summary>
        /// Keyed by the instance's runtime type, so a later instance of the same type replaces the
        /// earlier one. Lookups by a base type or interface do not find it.
        /// </summary>
        public void AddServiceInstance(object instance)
        {
            if (instance != null && ServiceInstance!=null)
            {
                var type = instance.GetType();
                rwServiceInstances.EnterWriteLock();
                ServiceInstance[type] = instance;
                rwServiceInstances.ExitWriteLock();
            }
        }

        public object GetServiceInstance(Type type)
        {
            // Evaluating ServiceInstance here creates the dictionary before the read lock is
            // taken. Inside the lock, the property then needs no write lock, which a thread
            // holding the read lock could not enter.
            if (type != null && ServiceInstance != null)
            {
                try
                {
                    rwServiceInstances.EnterReadLock();
                    object item;
                    if (ServiceInstance.TryGetValue(type, out item))
                    {
                        return item;
                    }
                }
                catch(Exception)
                {
                    throw;
                }
                finally
                {
                    rwServiceInstances.ExitReadLock();
                }

            }

            return null;
        }


    }
}
