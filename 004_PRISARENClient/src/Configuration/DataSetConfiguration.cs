/*
 * Describes one model type by reading its attributes through reflection, and uses that description
 * to copy, key and navigate instances of it. Every public getter goes through Load, which runs
 * once and fills the collection name, sequential properties, primary key, foreign keys, master
 * relations and parent collection before the value is returned. LoadModel reads the type-level
 * attribute, and LoadProperties walks the properties, recursing into nested model types and
 * recording them under dotted paths. CloneProperties, GetIdentity and GetPropertyValue read those
 * results or the same attributes, and use the ConfigManager instance for property and model-type
 * lookup.
 */
using PRISAREN.Client.Framework.Attributes;
using PRISAREN.Common;
using PRISAREN.Common.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PRISAREN.Client.Configuration
{
    public class DataSetConfiguration : DataSetConfigurationBase
    {
        /// <summary>
        /// The type is fixed at construction, and nothing is read from it until a getter or Load
        /// runs.
        /// </summary>
        public DataSetConfiguration(Type modelType)
        {
            ModelType = modelType;
        }

        [JsonIgnore]
        public Type ModelType { get; }

        private string _collectionName;

        public override string CollectionName
        {
            get
            {
                Load();
                return _collectionName;
            }
        }

        private List<string> _sequentialProperties;

        /// <summary>
        /// Holds the dotted paths of properties marked sequential, nested ones included, such as
        /// "Address.Number".
        /// </summary>
        public override List<string> SequentialProperties
        {
            get
            {
                Load();
                return _sequentialProperties;
            }
        }

        /// <summary>
        /// Only a key-marked property at root level is kept; if several are marked, the last one
        /// met wins, and it stays null when none is marked.
        /// </summary>
        private PropertyInfo _PKProperty;

        [JsonIgnore]
        public PropertyInfo PKProperty
        {
            get
            {
                Load();
                return _PKProperty;
            }
        }

        private bool _loadAllItems;
        [JsonIgnore]
        public bool LoadAllItems
        {
            get
            {
                Load();
                return _loadAllItems;
            }
        }

        private bool _loadAllRelations;
        [JsonIgnore]
        public bool LoadAllRelations
        {
            get
            {
                Load();
                return _loadAllRelations;
            }
        }

        /// <summary>
        /// Keyed by dotted property path; a later foreign-key attribute for the same path replaces
        /// the earlier entry.
        /// </summary>
        private Dictionary<string, FkConfiguration> _fkDefinitions;
        [JsonIgnore]
        public Dictionary<string, FkConfiguration> FkDefinitions
        {
            get
            {
                Load();
                return _fkDefinitions;
            }
        }

        private Dictionary<string, PropertyRelation> _propertyRelations;
        [JsonIgnore]
        public Dictionary<string, PropertyRelation> PropertyRelations
        {
            get
            {
                Load();
                return _propertyRelations;
            }
        }

        /// <summary>
        /// Stays null unless the entity attribute names a parent property.
        /// </summary>
        private CollectionRelation _parentCollection;
        [JsonIgnore]
        public CollectionRelation ParentCollection
        {
            get
            {
                Load();
                return _parentCollection;
            }
        }

        private Dictionary<string, IndexDefinition> _indexes;
        [JsonIgnore]
        private Dictionary<string, IndexDefinition> Indexes
        {
            get
            {
                Load();
                return _indexes;
            }
        }

        /// <summary>
        /// The projection is deferred, so each enumeration reads the current foreign-key entries
        /// and takes their Definition.
        /// </summary>
        public override IEnumerable<FkDefinition> FkDefinitionList
        {
            get
            {
                return FkDefinitions.Values.Select(fk => fk.Definition);
            }
        }

        public override IEnumerable<IndexDefinition> IndexDefinitions
        {
            get
            {
                return Indexes.Values.Select(i => i);
            }
        }


        /// <summary>
        /// The flag is set before any work, so a re-entrant call to Load returns at once, and a
        /// getter reached during loading sees the fields as filled so far.
        /// </summary>
        private bool isLoaded = false;
        public void Load()
        {
            if (isLoaded) { return; }
            isLoaded = true;
            // The collection name is the model type's simple name, so a type named Order gives
            // "Order".
            _collectionName = ModelType.Name;
            _sequentialProperties = new List<string>();
            _fkDefinitions = new Dictionary<string, FkConfiguration>();
            _propertyRelations = new Dictionary<string, PropertyRelation>();
            _indexes = new Dictionary<string, IndexDefinition>();

            // LoadModel runs before the property walk, and both write only into the fields just
            // reset.
            LoadModel();

            LoadProperties(ModelType, string.Empty);

        }

        /// <summary>
        /// Only EntityModelAttribute instances are read. With none, both load flags stay false and
        /// the parent collection stays null; each such attribute met overwrites the flags.
        /// </summary>
        public void LoadModel()
        {
            var modelAttributes = ModelType.GetCustomAttributes();
            foreach (var a in modelAttributes)
            {
                if (a is EntityModelAttribute)
                {
                    var ema = (EntityModelAttribute) a;

                    if (!String.IsNullOrEmpty(ema.ParentModelProperty))
                    {
                        _parentCollection = new CollectionRelation
                        {
                            RelatedProperty = ConfigManager.GetInstance().GetProperty(ModelType, ema.ParentModelProperty)
                        };
                        // When the named property is not found, the relation keeps a null
                        // RelatedProperty and gets no master configuration or condition.
                        if (_parentCollection.RelatedProperty != null)
                        {
                            _parentCollection.MasterConfiguration = ConfigManager.GetInstance().GetConfig(_parentCollection.RelatedProperty.PropertyType);
                            _parentCollection.CollectionCondition = ema.ParentCollectionCondition;
                        }
                    }

                    _loadAllItems = ema.LoadAllItems;
                    _loadAllRelations = ema.LoadAllRelations;

                }
            }

        }


        /// <summary>
        /// parentPropertyName is empty for the root and ends with a dot for nested types, so Name
        /// on the root gives "Name" and City under Address gives "Address.City".
        /// </summary>
        private void LoadProperties(Type modelType, string parentPropertyName)
        {
            foreach (var pi in modelType.GetProperties())
            {
                string p = $"{parentPropertyName}{pi.Name}";

                var propertyModelType = ConfigManager.GetInstance().GetPropertyModelType(pi);
                // Properties for which ConfigManager yields no model type are skipped entirely,
                // attributes and recursion included.
                if (propertyModelType == null)
                {
                    continue;
                }

                var attributes = pi.GetCustomAttributes();
                bool recursiveModel = true;
                foreach (var a in attributes)
                {
                    // This test stands apart from the chain below, so a sequential property can
                    // also be recorded as key, foreign key or master relation.
                    if (a is SequentialPropertyAttribute)
                    {
                        _sequentialProperties.Add(p);
                    }
                    if (a is PKPropertyAttribute)
                    {
                        // Only the root type's own key property is kept; a key-marked property of
                        // a nested model type belongs to that type, not to the root.
                        if (parentPropertyName.Length == 0)
                        {
                            _PKProperty = pi;
                        }
                    }
                    else if (a is FKPropertyAttribute)
                    {
                        _fkDefinitions[p] = ConfigManager.GetInstance().GetFk(p, pi, modelType, (FKPropertyAttribute)a);
                    }
                    else if (a is MasterPropertyAttribute)
                    {
                        var mpa = (MasterPropertyAttribute)a;
                        _propertyRelations[p] = new PropertyRelation
                        {
                            MasterPropertyName = mpa.PropertyName,
                            Property = pi
                        };

                    }
                    else if (a is JsonIgnoreAttribute)
                    {
                        recursiveModel = false;
                    }


                }

                // Recursion happens only for properties without JsonIgnore whose model type shares
                // the root model's namespace; the namespace is compared with ModelType, not with
                // the type being walked.
                if (recursiveModel && propertyModelType.Namespace == ModelType.Namespace)
                {
                    LoadProperties(propertyModelType, $"{p}.");
                }

            }
        }

        /// <summary>
        /// Copies writable properties from source to destination through reflection, recursing with
        /// the nested type as modelType; a null modelType means the root model type. A property
        /// whose source value is null is left as it is on the destination.
        /// </summary>
        public void CloneProperties(object sourceitem, object destinationItem, Type modelType = null)
        {
            if (modelType == null) { modelType = ModelType; }
            foreach (var pi in modelType.GetProperties())
            {
                var propertyModelType = ConfigManager.GetInstance().GetPropertyModelType(pi);
                if (pi.CanWrite)
                {
                    bool cloneProperty = true;
                    bool fkModel = false;
                    var attributes = pi.GetCustomAttributes();
                    foreach (var a in attributes)
                    {
                        if (a is SequentialPropertyAttribute)
                        {
                            cloneProperty = false;
                        }
                        if (a is PKPropertyAttribute)
                        {
                            cloneProperty = false;
                        }
                        else if (a is JsonIgnoreAttribute)
                        {
                            cloneProperty = false;
                        }
                        else if (a is FKPropertyAttribute)
                        {
                            fkModel = true;
                        }

                    }

                    // Sequential, key and ignored properties are skipped unless the property is
                    // also foreign-key marked, in which case it is copied anyway.
                    if (cloneProperty || fkModel)
                    {
                        var sourceValue = pi.GetValue(sourceitem, null);
                        if (sourceValue != null)
                        {
                            var listValue = sourceValue as System.Collections.IList;
                            if (listValue != null)
                            {
                                // The list property type needs a public parameterless constructor;
                                // each model element is copied into a new instance of the
                                // property's model type, strings and values are added as they are.
                                var li = (System.Collections.IList)Activator.CreateInstance(pi.PropertyType);
                                pi.SetValue(destinationItem, li);
                                foreach (var item in listValue)
                                {
                                    if (item == null || item is string || item.GetType().IsValueType)
                                    {
                                        li.Add(item);
                                        continue;
                                    }
                                    var liItem = Activator.CreateInstance(propertyModelType);
                                    CloneProperties(item, liItem, propertyModelType);
                                    li.Add(liItem);
                                }
                                
                            }
                            else
                            {
                                // Objects whose type is in the model's assembly are copied deeply;
                                // enums and other values, values of other types, and foreign-key
                                // objects are assigned as they are.
                                if (pi.PropertyType.Assembly.FullName == ModelType.Assembly.FullName
                                    && !fkModel && !pi.PropertyType.IsValueType)
                                {
                                    var otherItem = Activator.CreateInstance(pi.PropertyType);
                                    CloneProperties(sourceValue, otherItem, pi.PropertyType);
                                    pi.SetValue(destinationItem, otherItem);
                                }
                                else
                                {
                                    pi.SetValue(destinationItem, sourceValue);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keys are the dotted paths built by LoadProperties, and an unknown path gives null.
        /// </summary>
        public FkConfiguration GetFkDefinition(string property)
        {
            if (FkDefinitions.ContainsKey(property))
            {
                return FkDefinitions[property];
            }
            return null;
        }

        /// <summary>
        /// The key property's value must be a boxed int, because unboxing any other type throws;
        /// with no key property the result is 0.
        /// </summary>
        public int GetIdentity(object item)
        {
            if (PKProperty != null)
            {
                return (int)PKProperty.GetValue(item, null);
            }
            return 0;
        }




        /// <summary>
        /// Walks a dotted path one segment at a time using each property's declared type, so
        /// "Address.City" reads Address from item and then City from that value. An unknown segment
        /// or a null value along the way gives null.
        /// </summary>
        public object GetPropertyValue(object item, string propertyName)
        {

            var properties = propertyName.Split('.');

            object current = item;
            Type currentType = ModelType;

            foreach (var p in properties)
            {
                var propertyItem = ConfigManager.GetInstance().GetProperty(currentType, p);
                if (propertyItem == null) { return null; }
                currentType = propertyItem.PropertyType;
                current = propertyItem.GetValue(current, null);
                if (current == null) { return null; }
            }


            return current;

        }

    }
}
