using System;

namespace PRISAREN.Client.Framework.Attributes
{
    /// <summary>
    /// Attribute for defining properties as master properties
    /// </summary>
    public class MasterPropertyAttribute : Attribute
    {
        public MasterPropertyAttribute() : base()
        {
        }

        public string PropertyName { get; set; }
    }
}
