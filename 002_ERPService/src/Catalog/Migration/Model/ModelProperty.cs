using System;

namespace ERP.Service.Catalog.Migration.Model
{
    /// <summary>
    /// One property of the model T that a sheet column can be matched to. SetProperty writes a
    /// cell value of the matched column to a model.
    /// </summary>
    public class ModelProperty<T> : IModelProperty
    {
        public string Name { get; set; }

        public bool IsRequired { get; set; }

        public Action<T, object> SetProperty { get; set; }

        public string ColumnName { get; set; }

        public bool HasError { get; set; }

        public bool IsMatch
        {
            get { return !String.IsNullOrEmpty(ColumnName); }
        }

        /// <summary>
        /// A required property must be matched, and no property may share its column.
        /// </summary>
        public bool IsValid
        {
            get { return !HasError && (!IsRequired || IsMatch); }
        }
    }
}
