namespace PRISAREN.Client.Proxy
{
    using System;
    using System.Reflection.Emit;
    using System.Linq.Expressions;
    using PRISAREN.Client.Configuration;

    /// <summary>
    /// The Entity proxy information. 
    /// </summary>
    public class EntityProxyInfo
    {
        /// <summary>
        /// The dynamically generated proxy type.
        /// </summary>
        private Type _proxyType;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityProxyInfo"/> class.
        /// </summary>
        /// <param name="proxyType">Type of the proxy.</param>
        /// <param name="typeConfiguration"></param>
        /// <param name="entityType"></param>
        internal EntityProxyInfo(Type proxyType, DataSetConfiguration typeConfiguration, Type entityType)
        {
            // The proxy type, a delegate calling its parameterless constructor and the model type are
            // kept. The configuration is not stored.
            this._proxyType = proxyType;
            this._createObject = Expression.Lambda<Func<object>>(Expression.Convert(Expression.New(proxyType), typeof(object))).Compile();
            this._entityType = entityType;           
        }

        /// <summary>
        /// Gets the type of the dynamically generated proxy.
        /// </summary>
        internal Type ProxyType
        {
            get
            {
                return this._proxyType;
            }
        }

        /// <summary>
        /// The type (not proxy!) that this class provides information about. 
        /// </summary>
        private readonly Type _entityType;

        /// <summary>
        /// Stores a delegate created from a call to the empty constructor
        /// </summary>
        private readonly Func<object> _createObject;

        /// <summary>
        /// Creates an instance of the entity proxy type.
        /// </summary>
        /// <returns>A new instance of the entity proxy type.</returns>
        internal object CreateProxyObject()
        {
            return this._createObject();
        }

        /// <summary>
        /// Validates the given type description.
        /// </summary>
        /// <param name="configuration">The model that describes this entity</param>
       
        public void ValidateType(DataSetConfiguration configuration)
        {
            // Throws InvalidOperationException when the configuration names a different model type
            // from the one this proxy was built for.
            if (configuration.ModelType != this._entityType)
            {
                throw new InvalidOperationException("ProxyType Validation Failed");
            }
        }
    }
}
