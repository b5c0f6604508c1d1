using System;

namespace PRISAREN.Client.Framework.Attributes
{
    /// <summary>
    /// Attribute for defining property as numerical, showing a sequence on db
    /// </summary>
    public class SequentialPropertyAttribute : Attribute
    {
        public SequentialPropertyAttribute() : base()
        {
        }

        public string SequenceName { get; set; }
    }
}
