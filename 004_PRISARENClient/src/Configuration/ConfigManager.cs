/*
 * Keeps one process-wide cache of data set configurations and another of public property lookups
 * per type, and builds foreign key settings from them. GetInstance creates the single manager with
 * double-checked locking. GetConfig and GetProperty fill their dictionaries under one shared
 * static lock, so each type's entry is created at most once. GetFk combines the two: it takes the
 * configuration of the related property's type and the model's key property named by the
 * attribute, and packs both into an FkConfiguration. GetPropertyModelType turns a property into
 * the item type it holds.
 */
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PRISAREN.Client.Configuration
{
    /// <summary>
    /// Singleton class for managing application configuration
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// Returns the single instance of database configuration
        /// </summary>
        public static ConfigManager GetInstance()
        {
            // The outer check skips the lock once the instance exists. The inner check, made while
            // holding the lock, stops two threads that both saw null from each creating a manager.
            if (_instance == null)
            {
                lock (_instanceLockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new ConfigManager();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Private, so GetInstance is the only way to obtain a manager.
        /// </summary>
        private ConfigManager()
        {
        }

        /// <summary>
        /// Stores a list of configurations
        /// </summary>
        private Dictionary<Type, DataSetConfiguration> Configurations
        {
            // Created on first read. Both callers in this class read it only while holding
            // _collectionLockObject.
            get
            {
                if (_configurations == null)
                {
                    _configurations = new Dictionary<Type, DataSetConfiguration>();
                }
                return _configurations;
            }
        }

        /// <summary>
        /// Stores properties of types
        /// </summary>
        private Dictionary<Type, Dictionary<string, PropertyInfo>> Properties
        {
            get
            {
                if (_properties == null)
                {
                    _properties = new Dictionary<Type, Dictionary<string, PropertyInfo>>();
                }

                return _properties;
            }
        }

        /// <summary>
        /// Returns a configuration for specified type
        /// </summary>
        /// <param name="type">Class type</param>
        public DataSetConfiguration GetConfig(Type type)
        {
            lock (_collectionLockObject)
            {
                if (!Configurations.ContainsKey(type))
                {
                    DataSetConfiguration conf = new DataSetConfiguration(type);
                    // The entry is stored before Load runs. Monitor locks are reentrant, so if
                    // loading asks for the same type again on this thread, it finds this instance
                    // instead of building another and recursing. If Load throws, the half-loaded
                    // entry stays cached.
                    Configurations[type] = conf;
                    conf.Load();
                }
                return Configurations[type];
            }
        }

        /// <summary>
        /// Returns foreign key configuration based on item property
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <param name="property">Property object</param>
        /// <param name="modelType">Type of parent class</param>
        /// <param name="fkattribute">Fk attribute</param>
        public FkConfiguration GetFk(string propertyName, PropertyInfo property, Type modelType, FKPropertyAttribute fkattribute)
        {
            // The related configuration comes from the property's own type, while
            // fkattribute.PropertyName is looked up on modelType. So for a property of type
            // Customer, the collection name is Customer's and the key property belongs to the
            // model.
            DataSetConfiguration fkConfiguration = GetConfig(property.PropertyType);
            PropertyInfo fkProperty = GetProperty(modelType, fkattribute.PropertyName);
            // Gives null when modelType has no public property with the name given by the
            // attribute.
            if (fkConfiguration != null && fkProperty != null)
            {
                // PropertyList splits the dotted name, so "Customer.Address" becomes ["Customer",
                // "Address"].
                return new FkConfiguration()
                {
                    Definition = new Common.Configuration.FkDefinition()
                    {
                        CollectionName = fkConfiguration.CollectionName,
                        FkProperty = fkProperty.Name,
                        PropertyList = propertyName.Split('.')
                    },
                    ItemProperty = property,
                    FkProperty = fkProperty,
                    RelatedConfiguration = fkConfiguration,
                    AutoLoad = fkattribute.AutoLoad
                };
            }
            return null;
        }

        /// <summary>
        /// Returns property of type
        /// </summary>
        /// <param name="type">Class type</param>
        public PropertyInfo GetProperty(Type type, string propertyName)
        {
            Dictionary<string, PropertyInfo> properties = null;
            lock (_collectionLockObject)
            {
                // The first request for a type reflects all of its public properties once, and
                // later calls for any name on that type reuse the map. If two properties share a
                // name, as when one hides another, the one GetProperties returns last wins.
                if (!Properties.ContainsKey(type))
                {
                    Properties[type] = new Dictionary<string, PropertyInfo>();
                    foreach (var prop in type.GetProperties())
                    {
                        Properties[type][prop.Name] = prop;
                    }
                }
                properties = Properties[type];
            }
            // The map is read outside the lock. It is only written while being built inside the
            // lock, before other callers can reach it. An unknown name gives null rather than an
            // exception.
            if (!properties.ContainsKey(propertyName))
                return null;
            return properties[propertyName];
        }

        /// <summary>
        /// Returns item type of property
        /// </summary>
        /// <param name="property">Property</param>
        public Type GetPropertyModelType(PropertyInfo property)
        {
            // A null property or an enum-typed one gives null.
            if (property != null && !property.PropertyType.IsEnum)
            {
                // For a generic type, the first type argument is returned: List<Order> gives
                // Order, int? gives int, and Dictionary<string, Order> gives string. Arrays are
                // not generic, so Order[] is returned as is.
                if (property.PropertyType.IsGenericType)
                {
                    Type[] genericArgs = property.PropertyType.GetGenericArguments();
                    if (genericArgs != null && genericArgs.Length > 0)
                        return genericArgs[0];
                }
                return property.PropertyType;
            }
            return null;
        }

        #region Private Fields

        private static object _instanceLockObject = new object();
        /// <summary>
        /// Guards both _configurations and _properties for every caller.
        /// </summary>
        private static object _collectionLockObject = new object();
        private static ConfigManager _instance;
        private Dictionary<Type, DataSetConfiguration> _configurations;
        private Dictionary<Type, Dictionary<string, PropertyInfo>> _properties;

        #endregion Private Fields
    }
}
