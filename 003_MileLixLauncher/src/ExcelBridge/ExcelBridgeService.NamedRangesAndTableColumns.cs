/*
 * Reads two things from the active Excel workbook through late-bound COM: the formula a defined
 * name refers to, and the address of a table column's data rows. Each method returns null when
 * there is no active workbook or when any lookup throws. Each method also releases every COM
 * object it took in a finally block, so these objects are freed on success, on early return and on
 * failure.
 */
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public string GetNamedRangeRefersTo(string name)
        {
            dynamic wb = null, names = null, nm = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;

                names = wb.Names;

                try
                {
                    // If Item cannot resolve the name, the lookup is handed to
                    // FindSheetLevelNameRefersTo with the same collection, which is still released
                    // below.
                    nm = names.Item(name);
                }
                catch
                {
                    return FindSheetLevelNameRefersTo(names, name);
                }

                return nm.RefersTo?.ToString();
            }
            catch
            {
                return null;
            }
            finally
            {
                // Objects are released in reverse order of acquisition; variables left null by an
                // early return are passed as well.
                ComCleanup.Release(nm);
                ComCleanup.Release(names);
                ComCleanup.Release(wb);
            }
        }

        public string GetTableColumnRange(string worksheet, string tableName, string columnName)
        {
            dynamic wb = null, ws = null, lo = null, los = null, cols = null, col = null, body = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;

                ws = GetSheet(wb, worksheet);

                los = ws.ListObjects;             // ListObjects koleksiyonu
                // Each indexer throws when the table or column is missing, which lands in the
                // catch and yields null.
                lo = los[tableName];            // tabloyu adýyla al
                cols = lo.ListColumns;          // ListColumns koleksiyonu
                col = cols[columnName];    // sütun başvurusu
                body = col.DataBodyRange;           // veri gövdesi aralığı yoksa null

                if (body == null) return null;

                // Göreli adres döndür (örn: A2:A10)
                return body.Address[false, false];
            }
            catch
            {
                return null; // tablo/sütun bulunamadý, vs.
            }
            finally
            {
                // Releases from the data range outward to the workbook, the reverse of the
                // navigation chain above.
                ComCleanup.Release(body);
                ComCleanup.Release(col);
                ComCleanup.Release(cols);
                ComCleanup.Release(lo);
                ComCleanup.Release(los);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }
    }
}
