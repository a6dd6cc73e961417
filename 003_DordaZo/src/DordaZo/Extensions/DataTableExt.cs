using System;
using System.Collections.Generic;
using System.Data;

namespace DordaZo.Extensions
{
    /// <summary>
    /// Column conversion helpers for DataTable.
    /// </summary>
    public static class DataTableExt
    {
        /// <summary>
        /// This method will convert the data type of a column in the DataTable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dt"></param>
        /// <param name="columnName"></param>
        /// <param name="newType"></param>
        public static void ConvertColumnType<T>(this DataTable dt, string columnName, T newType) where T :
            Type
        {
            using DataColumn dc = new(columnName + "_new", newType);
            // Add the new column which has the new type, and move it to the ordinal of the old column
            int ordinal = dt.Columns[columnName].Ordinal;
            dt.Columns.Add(dc);
            // The new column takes the old one's position and shifts it right, e.g. old at 2, new
            // moved to 2, old now at 3, so removing it leaves the new column at 2.
            dc.SetOrdinal(ordinal);

            // Get and convert the values of the old column, and insert them into the new
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // A value that can't be converted, such as DBNull, throws here; the new
                    // column is then removed before the exception propagates.
                    dr[dc.ColumnName] = Convert.ChangeType(dr[columnName], newType);
                }
            }
            catch
            {
                dt.Columns.Remove(dc);
                throw;
            }

            // Remove the old column
            dt.Columns.Remove(columnName);

            // Give the new column the old column's name
            dc.ColumnName = columnName;
        }
    }
}
