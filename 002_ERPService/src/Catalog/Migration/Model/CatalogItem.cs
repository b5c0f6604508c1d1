using System.Collections.Generic;

namespace ERP.Service.Catalog.Migration.Model
{
    /// <summary>
    /// The import of model T by the service S: the sheet chosen for it and its properties with
    /// their column matches.
    /// </summary>
    public class CatalogItem<T, S>
    {
        public bool Required { get; set; }

        public S Service { get; set; }

        public List<ModelProperty<T>> ModelProperties { get; set; }

        public DataPage DataPage { get; set; }

        public bool IsMatch
        {
            get { return DataPage != null; }
        }

        /// <summary>
        /// A required import must have its sheet chosen.
        /// </summary>
        public bool IsValid
        {
            get { return !Required || IsMatch; }
        }
    }
}
