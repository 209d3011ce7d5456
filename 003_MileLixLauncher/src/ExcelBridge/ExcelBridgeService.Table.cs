/*
 * Reads a description of one Excel table on a named worksheet of the active workbook through
 * late-bound COM calls: its name, address, column headers, header and total flags, row count and
 * first sort key. Inner COM objects are released as soon as their values are read, and the outer
 * ones in the finally block. Any error leads to a null result instead of an exception.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Without a table name, the first table is taken, because Excel collections are indexed
        /// from 1.
        /// </summary>
        public TableInfo GetTableInfo(string worksheet, string tableName = null)
        {
            dynamic workbook = null, ws = null, tables = null, table = null, rows = null;
            try
            {
                workbook = App.ActiveWorkbook;
                if (workbook == null) return null;
                ws = GetSheet(workbook, worksheet);
                tables = ws.ListObjects;
                if (tables == null || tables.Count == 0) return null;
                table = tableName != null ? tables[tableName] : tables[1];
                if (table == null) return null;
                var range = table.Range;
                // Strips absolute markers, so "$A$1:$C$10" becomes "A1:C10".
                string rangeAddr = ((string)range.Address).Replace("$", "");
                ComCleanup.Release(range);

                var result = new TableInfo
                {
                    Name = table.Name,
                    Range = rangeAddr,
                    ColumnNames = new List<string>(),
                    HasHeaderRow = (bool)table.ShowHeaders,
                    HasTotalRow = (bool)table.ShowTotals
                };

                var cols = table.ListColumns;
                int colCount = (int)cols.Count;
                for (int i = 1; i <= colCount; i++)
                {
                    var col = cols[i];
                    result.ColumnNames.Add((string)col.Name);
                    ComCleanup.Release(col);
                }
                ComCleanup.Release(cols);

                rows = table.ListRows;
                // ListRows counts data rows only, without the header or total row.
                result.RowCount = (int)rows.Count;
                ComCleanup.Release(rows);

                // Sort details are optional: if reading them fails, SortField and SortOrder stay
                // unset and the rest of the result is still returned.
                try
                {
                    var sort = table.Sort;
                    var sortFields = sort.SortFields;
                    if ((int)sortFields.Count > 0)
                    {
                        var field = sortFields[1];
                        var key = field.Key;
                        result.SortField = ResolveColumnHeaderName(key, ws);
                        // Excel's ascending order is 1, and every other value is reported as
                        // Descending.
                        result.SortOrder = (int)field.Order == 1 ? "Ascending" : "Descending";
                        ComCleanup.Release(key);
                        ComCleanup.Release(field);
                    }
                    ComCleanup.Release(sortFields);
                    ComCleanup.Release(sort);
                }
                catch { }

                return result;
            }
            catch
            {
                return null;
            }
            finally
            {
                // These run on every exit path, including the early null returns.
                ComCleanup.Release(table);
                ComCleanup.Release(tables);
                ComCleanup.Release(ws);
                ComCleanup.Release(workbook);
            }
        }
    }
}
