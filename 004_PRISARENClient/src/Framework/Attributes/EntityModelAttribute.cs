/*
 * Attribute carrying settings for a model class: a model name, flags for loading all items and all
 * relations, and a parent model property with a parent collection condition.
 */
using System;

namespace PRISAREN.Client.Framework.Attributes
{
    /// <summary>
    /// Attribute for defining entity model
    /// </summary>
    public class EntityModelAttribute : Attribute
    {
        public EntityModelAttribute() : base()
        {
        }

        public string ModelName { get; set; }
        public bool LoadAllItems { get; set; }
        public bool LoadAllRelations { get; set; }
        public string ParentModelProperty { get; set; }
        public string ParentCollectionCondition { get; set; }
    }
}
