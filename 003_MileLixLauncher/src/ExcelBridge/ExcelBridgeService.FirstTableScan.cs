/*
 * Reads a worksheet's first table and its cell values through late-bound COM calls made by
 * reflection. ScanFirstTable goes from the sheet's ListObjects to the first table, then to its
 * Range, Rows, Columns and ListColumns. It turns the table's position, header flag and totals flag
 * into the row and column bounds of a RegionScan, and adds the column names. Every COM object it
 * obtains is handed to ComCleanup.Release in finally blocks. The other helpers work on cell grids
 * and values: wrapping a value as a 2-D array, testing one row for blanks and text, formatting a
 * value as invariant text and naming a column in A1 letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MileLix.Contracts.Interfaces;
#pragma warning disable 1591 // The members in this file are private helpers, not IExcelBridge members

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Scans the first table (ListObject) on a worksheet: its header and
        /// data rows, its column span and its column names. Returns null when
        /// the sheet has no table or the table cannot be read.
        /// </summary>
        private static RegionScan ScanFirstTable(object ws)
        {
            // These are declared before the try so the finally block can release whichever of them
            // were obtained before a return or an exception; any not reached stay null.
            object listObjects = null;
            object table = null;
            object tableRange = null;
            object rows = null;
            object cols = null;
            object listColumns = null;
            try
            {
                listObjects = ws.GetType().InvokeMember(
                "ListObjects", BindingFlags.GetProperty | BindingFlags.Default, null, ws, null
            );
                // A Count of 0 means the sheet has no table, and the method returns null; the
                // finally block still releases listObjects.
                if ((int) listObjects.GetType().InvokeMember(
                        "Count", BindingFlags.GetProperty | BindingFlags.Default, null,
                        listObjects, null
                    ) ==
                    0)
                {
                    return null;
                }

                // COM collections are 1-based, so index 1 is the first table.
                table = listObjects.GetType().InvokeMember(
                    "Item",
                    BindingFlags.GetProperty | BindingFlags.Default, null, listObjects,
                    new object[] { 1 }
                );
                // When TryBool yields no value, headers are assumed to be shown.
                bool showHeaders = TryBool(() => (bool) table
                                            .GetType().InvokeMember(
                                                "ShowHeaders",
                                                BindingFlags.GetProperty | BindingFlags.Default, null,
                                                table, null
                                            )).GetValueOrDefault(true);
                // When TryBool yields no value, no totals row is assumed.
                bool showTotals = TryBool(() => (bool) table
                                             .GetType().InvokeMember(
                                                 "ShowTotals",
                                                 BindingFlags.GetProperty | BindingFlags.Default, null,
                                                 table, null
                                             )).GetValueOrDefault();
                tableRange = table.GetType().InvokeMember(
                    "Range", BindingFlags.GetProperty | BindingFlags.Default, null,
                    table, null
                );
                rows = tableRange.GetType().InvokeMember(
                    "Rows", BindingFlags.GetProperty | BindingFlags.Default, null,
                    tableRange, null
                );
                cols = tableRange.GetType().InvokeMember(
                    "Columns", BindingFlags.GetProperty | BindingFlags.Default, null,
                    tableRange, null
                );
                // Row and Column give the 1-based sheet position of the table range's top-left
                // cell.
                int topRow = (int) tableRange.GetType().InvokeMember(
                    "Row", BindingFlags.GetProperty | BindingFlags.Default, null, tableRange,
                    null
                );
                int leftCol = (int) tableRange.GetType().InvokeMember(
                    "Column", BindingFlags.GetProperty | BindingFlags.Default, null,
                    tableRange, null
                );
                int rowCount = (int) rows.GetType().InvokeMember(
                    "Count", BindingFlags.GetProperty | BindingFlags.Default, null, rows,
                    null
                );
                int colCount = (int) cols.GetType().InvokeMember(
                    "Count", BindingFlags.GetProperty | BindingFlags.Default, null, cols,
                    null
                );
                // For a range at row 5, column 2, with 10 rows, 3 columns, headers and totals:
                // HeaderRow is 5, FirstDataRow 6, LastRow 5+10-1-1 = 13, and columns run 2 to 4.
                // Without headers, HeaderRow is 4, the row above the table, and data starts at 5.
                RegionScan region = new RegionScan
                {
                TableName = TryString(() =>
                    (string) table.GetType().InvokeMember(
                        "Name", BindingFlags.GetProperty | BindingFlags.Default, null,
                        table,
                        null
                    )
                ),
                HeaderDetected = showHeaders,
                HeaderRow = showHeaders ? topRow : topRow - 1,
                FirstDataRow = showHeaders ? topRow + 1 : topRow,
                LastRow = topRow + rowCount - 1 - (showTotals ? 1 : 0),
                FirstColumn = leftCol,
                LastColumn = leftCol + colCount - 1,
            };
                // Column names are read from the ListColumn objects, not from cell values, and
                // each null name is stored as an empty string.
                listColumns = table.GetType().InvokeMember(
                    "ListColumns", BindingFlags.GetProperty | BindingFlags.Default, null,
                    table, null
                );
                int headerCols;
                {
                    headerCols = (int)
                        listColumns.GetType().InvokeMember(
                            "Count", BindingFlags.GetProperty | BindingFlags.Default, null,
                            listColumns, null
                        );
                }
                for (int c = 1; c <= headerCols; c++)
                {
                    object listColumn = null;
                    // The inner finally releases each ListColumn on every pass, even when reading
                    // its name throws; that exception then reaches the outer catch.
                    try
                    {
                    listColumn = listColumns.GetType().InvokeMember(
                        "Item", BindingFlags.GetProperty | BindingFlags.Default, null,
                        listColumns, new object[] { c }
                    );
                    region.Headers.Add(TryString(() =>
                        (string) listColumn.GetType().InvokeMember(
                            "Name", BindingFlags.GetProperty | BindingFlags.Default,
                            null, listColumn,
                            null
                        )
                    ) ??
                                       "");
                    }
                    finally
                    {
                        ComCleanup.Release(listColumn);
                    }
                }

                return region;
            }
            catch
            {
                // Any failed COM call or cast ends the whole scan with null rather than a partial
                // region.
                return null;
            }
            finally
            {
                // Objects are released in reverse order of how they were obtained, so children go
                // before the objects they came from.
                ComCleanup.Release(listColumns);
                ComCleanup.Release(cols);
                ComCleanup.Release(rows);
                ComCleanup.Release(tableRange);
                ComCleanup.Release(table);
                ComCleanup.Release(listObjects);
            }
        }

        private static object[,] ToZeroBased(object value)
        {
            // A 2-D array is passed to NormalizeTo0Based; any other value, including null, becomes
            // a 1x1 array holding it.
            return value is object[,]
                ? NormalizeTo0Based((object[,]) value)
                : new object[,] { { value } };
        }


        /// <summary>
        /// Checks columns 0 to width-1 of one row, so width must not exceed the array's second
        /// dimension.
        /// </summary>
        private static int CountNonEmpty(object[,] values, int row, int width)
        {
            int n = 0;
            for (int c = 0; c < width; c++)
            {
                if (!IsBlank(values[row, c]))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// A row with no non-blank cells also returns true, so callers that need at least one text
        /// cell must check CountNonEmpty as well.
        /// </summary>
        private static bool AllNonEmptyAreText(object[,] values, int row, int width)
        {
            for (int c = 0; c < width; c++)
            {
                object cell = values[row, c];
                if (!IsBlank(cell) && !(cell is string))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsBlank(object v)
        {
            // Only null and whitespace-only strings are blank; for any other type the comparison
            // with 0 is false, so a numeric 0 counts as filled.
            return null == v || (v as string)?.Trim().Length == 0;
        }

        /// <summary>
        /// Text of a cell value: a whole-number double shows without the ".0"
        /// a decimal point would add; other values are trimmed.
        /// </summary>
        private static string CellText(object v)
        {
            if (null == v)
            {
                return string.Empty;
            }

            if (v is double)
            {
                // The round-trip format gives 3.0 as "3" and 0.1 as "0.1"; this branch does not
                // trim.
                return ((double) v).ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            // All other values are formatted with the invariant culture and then trimmed.
            return Convert.ToString(
                v, System.Globalization.CultureInfo.InvariantCulture
            ).Trim();
        }

        /// <summary>
        /// A1-style column letter for a 1-based column number.
        /// </summary>
        private static string ColumnLetter(int col)
        {
            string letters = string.Empty;
            while (col > 0)
            {
                // Bijective base 26 with no zero digit: for 28, rem is 27 % 26 = 1, giving 'B',
                // and col becomes 27 / 26 = 1; then rem is 0, giving 'A', so the result is "AB".
                int rem = (col - 1) % 26;
                letters = ((char) (65 + rem)) + letters;
                col = (col - 1) / 26;
            }

            // A column of 0 or less skips the loop and returns an empty string.
            return letters;
        }
    }
}
