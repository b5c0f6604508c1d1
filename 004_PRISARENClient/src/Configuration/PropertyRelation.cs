/*
 * Pairs a reflected property with the name of the master property it relates to; both are plain
 * settable values.
 */
using System.Reflection;

namespace PRISAREN.Client.Configuration
{
    /// <summary>
    /// Stores relation to property
    /// </summary>
    public class PropertyRelation
    {
        #region Public Properties

        public string MasterPropertyName { get; set; }
        public PropertyInfo Property { get; set; }

        #endregion Public Properties
    }
}
