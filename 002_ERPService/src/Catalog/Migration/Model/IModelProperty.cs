namespace ERP.Service.Catalog.Migration.Model
{
    /// <summary>
    /// A model property of an import, seen apart from its model type: the sheet column it is
    /// matched to and whether that match is faulty.
    /// </summary>
    public interface IModelProperty
    {
        string ColumnName { get; set; }

        bool HasError { get; set; }
    }
}
