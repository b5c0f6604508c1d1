// Stand-in for ExcelDataReader.DataSet (not served): the AsDataSet extension with
// ExcelDataSetConfiguration.ConfigureDataTable and ExcelDataTableConfiguration.UseHeaderRow, the
// members InventoryCheckUploadService calls, over the reader of the served ExcelDataReader 3.6.0.
// One table per sheet; cells keep the reader's values (columns are of type object); empty rows at
// the end of a sheet are left out. The caller registers the code pages that .xls files need.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// The first row gives the column names; an empty name becomes "Column" and its index.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            var result = new DataSet();
            do
            {
                var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(ReadTable(self, tableConfiguration));
            }
            while (self.NextResult());
            return result;
        }

        private static DataTable ReadTable(IExcelDataReader self, ExcelDataTableConfiguration configuration)
        {
            var table = new DataTable(self.Name);
            bool first = true;
            int emptyRows = 0;
            while (self.Read())
            {
                if (first)
                {
                    first = false;
                    for (int i = 0; i < self.FieldCount; i++)
                    {
                        string name = configuration.UseHeaderRow ? Convert.ToString(self.GetValue(i)) : null;
                        if (String.IsNullOrEmpty(name) || table.Columns.Contains(name))
                        {
                            name = "Column" + i;
                        }
                        table.Columns.Add(name, typeof(object));
                    }
                    if (configuration.UseHeaderRow)
                    {
                        continue;
                    }
                }

                var values = new object[table.Columns.Count];
                bool empty = true;
                for (int i = 0; i < values.Length && i < self.FieldCount; i++)
                {
                    values[i] = self.GetValue(i) ?? DBNull.Value;
                    empty &= values[i] == DBNull.Value;
                }
                if (empty)
                {
                    emptyRows++;
                    continue;
                }
                // Empty rows between filled ones stay, so row positions match the sheet.
                for (; emptyRows > 0; emptyRows--)
                {
                    table.Rows.Add(table.NewRow());
                }
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
