namespace PRISAREN.Client.Proxy
{
    using System;
    using System.Reflection;
    using System.Reflection.Emit;
    using PRISAREN.Client.Configuration;

    /// <summary>
    /// Emits the proxy type of an entity: a public subclass of the model type in the given module.
    /// </summary>
    public class EntityProxyBuilder
    {
        private readonly DataSetConfiguration _typeConfiguration;

        public EntityProxyBuilder(DataSetConfiguration typeConfiguration)
        {
            _typeConfiguration = typeConfiguration;
        }

        public Type CreateType(ModuleBuilder moduleBuilder)
        {
            Type modelType = _typeConfiguration.ModelType;
            TypeBuilder typeBuilder = moduleBuilder.DefineType(modelType.FullName + "Proxy", TypeAttributes.Public | TypeAttributes.Class, modelType);
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
            return typeBuilder.CreateType();
        }
    }

    /// <summary>
    /// The Type.Assembly() call form that EntityProxyFactory uses.
    /// </summary>
    public static class TypeExtensions
    {
        public static Assembly Assembly(this Type type)
        {
            return type.GetTypeInfo().Assembly;
        }
    }
}
