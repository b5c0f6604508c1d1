using System;

namespace PRISAREN.Client.Framework.Attributes
{
    /// <summary>
    /// Attribute for defining properties as foreign keys
    /// </summary>
    public class FKPropertyAttribute : Attribute
    {
        public FKPropertyAttribute()
            : base()
        {
        }

        public string PropertyName { get; set; }
        public bool AutoLoad { get; set; }
    }
}
