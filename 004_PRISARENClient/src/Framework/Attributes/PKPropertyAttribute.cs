using System;

namespace PRISAREN.Client.Framework.Attributes
{
    /// <summary>
    /// Attribute for defining property as primary key
    /// </summary>
    public class PKPropertyAttribute : Attribute
    {
        public PKPropertyAttribute() : base()
        {
        }
    }
}
