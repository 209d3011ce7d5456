// === v1.5 ===
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Reads sort levels and resolves their column headers.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        #region Sıralama Okuma

        /// <summary>
        /// Collects one SortLevel per sort field and returns null when the collection is empty;
        /// fields are indexed from 1 up to Count, inclusive.
        /// </summary>
        private SortInfo ReadSortFields(dynamic fields, dynamic ws)
        {
            int sfCount = (int)fields.Count;
            if (sfCount == 0) return null;

            // Scans the region once and reuses it for every level's header lookup instead of
            // rescanning per field.
            RegionScan region = ScanRegion(ws);
            var si = new SortInfo { Levels = new List<SortLevel>() };

            for (int i = 1; i <= sfCount; i++)
            {
                dynamic sf = null;
                dynamic sfKey = null;
                try
                {
                    sf = fields[i];
                    sfKey = sf.Key;
                    // A sort Order of 1 becomes "Ascending", and any other value becomes
                    // "Descending".
                    si.Levels.Add(new SortLevel
                    {
                        Field = ResolveColumnHeaderName(sfKey, ws, region),
                        // Her seviyenin kendi yön bilgisini oku
                        Order = (int)sf.Order == 1 ? "Ascending" : "Descending"
                    });
                }
                finally
                {
                    // Releases the key before the field it came from, inside finally, so neither
                    // object leaks even if header resolution or the Order cast throws.
                    ComCleanup.Release(sfKey);
                    ComCleanup.Release(sf);
                }
            }
            return si;
        }

        /// <summary>
        /// Sıralama anahtarı hücresinin sütun başlığını bul.
        /// Önce bölgenin başlık satırı, sonra anahtarın bir üst satırı, en son anahtar satırı denenir.
        /// Başlık bulunamazsa hücrenin düz adresi döndürülür.
        /// </summary>
        private static string ResolveColumnHeaderName(dynamic sfKey, dynamic ws, RegionScan region = null)
        {
            // Computes the plain address first so every failure path below can return it.
            string plainAddr = ExcelBridgeService.PlainAddress(sfKey);
            if (ws == null) return plainAddr;

            int keyRow, keyCol;
            try
            {
                keyRow = (int)sfKey.Row;
                keyCol = (int)sfKey.Column;
            }
            catch { return plainAddr; }

            var rowsToTry = new List<int>();
            // Uses the region header row only when it lies at or above the key row; for example,
            // header row 2 with the key on row 5 tries rows 2, 4 and then 5.
            if (region != null && region.HeaderRow >= 1 && region.HeaderRow <= keyRow) rowsToTry.Add(region.HeaderRow);
            if (keyRow > 1) rowsToTry.Add(keyRow - 1);
            rowsToTry.Add(keyRow);

            dynamic cells = null;
            try
            {
                cells = ws.Cells;
                // Distinct drops repeated rows, so header row 4 with the key on row 5 tries rows 4
                // and 5; the first non-blank text wins.
                foreach (int hRow in rowsToTry.Distinct())
                {
                    dynamic hCell = null;
                    try
                    {
                        hCell = cells[hRow, keyCol];
                        // The as-cast leaves numeric or date cells null, so they are skipped as
                        // headers.
                        string val = hCell.Value2 as string;
                        if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                    }
                    finally { ComCleanup.Release(hCell); }
                }
            }
            catch { }
            finally { ComCleanup.Release(cells); }

            return plainAddr;
        }

        #endregion
    }
}
