/*
 * Holds a link to a master data set configuration: the property that carries the relation and a
 * condition string for the collection.
 */
using System.Reflection;

namespace PRISAREN.Client.Configuration
{
    /// <summary>
    /// Stores relation to collection
    /// </summary>
    public class CollectionRelation
    {
        #region Public Properties

        public DataSetConfiguration MasterConfiguration { get; set; }
        public PropertyInfo RelatedProperty { get; set; }
        public string CollectionCondition { get; set; }

        #endregion Public Properties
    }
}
