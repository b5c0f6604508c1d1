/*
 * Holds what ConfigManager.GetFk builds: the key definition, the reflected item and key
 * properties, the related set's configuration and the auto-load flag.
 */
using PRISAREN.Common.Configuration;
using System.Reflection;

namespace PRISAREN.Client.Configuration
{
    /// <summary>
    /// Foreign key configuration
    /// </summary>
    public class FkConfiguration
    {
        #region Public Properties

        public FkDefinition Definition { get; set; }
        public bool AutoLoad { get; set; }
        public PropertyInfo ItemProperty { get; set; }
        public PropertyInfo FkProperty { get; set; }
        public DataSetConfiguration RelatedConfiguration { get; set; }

        #endregion Public Properties
    }
}
