using System.Collections.Generic;
using System.Data;

namespace ERP.Service.Catalog.Migration.Model
{
    /// <summary>
    /// One sheet of an imported file: its column names and its rows.
    /// </summary>
    public class DataPage
    {
        public HashSet<string> Columns { get; set; }

        public DataTable Data { get; set; }
    }
}
