/*
 * Reads the SUBTOTAL formulas on a worksheet and describes its subtotal layout: which columns are
 * summed, with which function, which column holds the group labels, where the header row is and
 * whether a grand total row exists. It returns null only when HasSubtotals reports none. It
 * returns a bare object with HasSubtotals set when the sheet is too large, when no formula
 * matches, or when anything throws. Formulas and values are read in bulk from UsedRange, so array
 * index [y, x] is sheet row r0+y and column c0+x.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
	/// <summary>
	/// 小計情報取得 (IExcelBridge.GetSubtotalInfo)。小計セルを SUBTOTAL 式から見つけて列構造・
	/// グループキー・関数を抽出する。
	/// </summary>
	public partial class ExcelBridgeService : IExcelBridge
	{
		public SubtotalInfo GetSubtotalInfo(string? worksheet)
		{
			if (!HasSubtotals(worksheet)) return null;

			// COM 参照を漏らさない: ActiveWorkbook / シート / UsedRange / Rows / Columns を保持して
			// 構成要素ごとに解放する (直接アクセスすると孤児 RCW が残り本体終了で EXCEL.EXE が残る)
			dynamic? activeWorkbook = null;
			dynamic? sheet = null;
			dynamic? usedRange = null;
			dynamic? rows = null;
			dynamic? cols = null;
			try {
				activeWorkbook = App.ActiveWorkbook;
				sheet = GetSheet(activeWorkbook, worksheet);

				usedRange = sheet.UsedRange;
				rows = usedRange.Rows;
				cols = usedRange.Columns;
				int r0 = (int)usedRange.Row;
				int c0 = (int)usedRange.Column;
				int rowCount = (int)rows.Count;
				int colCount = (int)cols.Count;

				// 巨大シートの安全ガード
				if ((long)rowCount * colCount > MaxScanCells)
					return new SubtotalInfo { HasSubtotals = true };

				dynamic? formulaRange = usedRange.Formula;
				object[,] formulas = ToZeroBased(formulaRange);
				dynamic? valueRange = usedRange.Value2;
				object[,] values = ToZeroBased(valueRange);

				// SUBTOTAL(関数番号, 範囲) を持つセルを行ごとに集める
				var infos = new SortedDictionary<int, List<SubtotalCell>>();
				// Group 1 is the function number, group 3 the first row of the range and group 4
				// the last row; an optional sheet prefix and either comma or semicolon separator
				// are accepted. Only the first SUBTOTAL in a formula is taken.
				var subRegex = new Regex(
					@"SUBTOTAL\(\s*(\d+)\s*[,;]\s*(?:'[^']*'!|[A-Za-z0-9_.]+!)?\$?([A-Za-z]{1,3})\$?(\d+)\s*:\s*\$?[A-Za-z]{1,3}\$?(\d+)",
					RegexOptions.IgnoreCase);
				for (int y = 0; y < formulas.GetLength(0); y++)
					for (int x = 0; x < formulas.GetLength(1); x++) {
						string? f = formulas[y, x] as string;
						// Cheap prefilter: "=SUBTOTAL(" alone is 10 characters, so anything
						// shorter cannot match.
						if (string.IsNullOrEmpty(f) || f.Length < 10 || f[0] != '=') continue;
						Match m = subRegex.Match(f);
						if (!m.Success) continue;
						// Keyed by absolute sheet row in a SortedDictionary, so later loops visit
						// subtotal rows top to bottom.
						if (!infos.TryGetValue(r0 + y, out var list))
							infos[r0 + y] = list = new List<SubtotalCell>();
						list.Add(new SubtotalCell {
							Column = c0 + x,
							Function = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
							StartRow = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
							EndRow = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
						});
					}
				if (infos.Count == 0) return new SubtotalInfo { HasSubtotals = true };

				// 小計列 = 行ごとに SUBTOTAL を持つ列の和集合 (左から)
				List<int> subtotalCols = infos.Values
					.SelectMany(l => l.Select(x => x.Column)).Distinct().OrderBy(c => c).ToList();

				// 総計行 = 最も広い範囲を集計し、先頭の開始行から最後の終了行までを覆う小計行
				// (小計行が 2 つ以上あるときだけ判定)
				int grandTotalRow = -1;
				if (infos.Count > 1)
				{
					// Picks the row whose widest range is largest, with ties going to the topmost
					// row. Example: row 5 sums 2..4, row 9 sums 6..8 and row 10 sums 2..8; row 10
					// wins, starts at minStart 2 and ends at 8 >= 8-1, so it is the grand total.
					var top = infos.OrderByDescending(k => k.Value.Max(x => x.EndRow - x.StartRow)).First();
					int minStart = infos.Values.SelectMany(l => l).Min(x => x.StartRow);
					if (top.Value.Any(x => x.StartRow == minStart) &&
						top.Value.Max(x => x.EndRow) >= infos.Values.SelectMany(l => l).Max(x => x.EndRow) - 1)
						grandTotalRow = top.Key;
				}

				// グループ列 = 小計列以外で、小計行に文字列を最も多く持つ列 (同数なら "Total" を含む列を優先)
				int groupCol = -1;
				int groupColCount = 0;
				bool groupColHasTotal = false;
				for (int x = 0; x < colCount; x++) {
					int c = c0 + x;
					if (subtotalCols.Contains(c)) continue;
					int nonEmpty = 0;
					bool hasTotal = false;
					foreach (int y in infos.Keys) {
						// Only subtotal rows are counted, using absolute row minus r0 as the array
						// index.
						string? s = values[y - r0, x] as string;
						if (!string.IsNullOrWhiteSpace(s)) {
							nonEmpty++;
							if (s.IndexOf("Total", StringComparison.OrdinalIgnoreCase) >= 0) hasTotal = true;
						}
					}
					// A strictly higher count wins; on an equal nonzero count, a column containing
					// "Total" replaces one that does not.
					if (nonEmpty > groupColCount ||
						(nonEmpty == groupColCount && nonEmpty > 0 && hasTotal && !groupColHasTotal)) {
						groupCol = c;
						groupColCount = nonEmpty;
						groupColHasTotal = hasTotal;
					}
				}
				int minBodyStart = infos.Values.SelectMany(l => l).Min(x => x.StartRow);
				// The header is assumed to sit directly above the earliest summed row, e.g. ranges
				// starting at row 2 give header row 1.
				int headerRow = minBodyStart - 1;
				if (headerRow < r0)
				{
					// フォールバック: 領域スキャンで見出し行を求める
					RegionScan scan = ScanRegion(sheet);
					headerRow = scan != null ? scan.HeaderRow : r0;
				}
				// Returns null for positions outside the read arrays or for empty text, so callers
				// fall back to ColumnLetter.
				Func<int, string> header = col => {
					int yi = headerRow - r0, xi = col - c0;
					if (yi < 0 || xi < 0 || yi >= values.GetLength(0) || xi >= values.GetLength(1)) return null;
					string t = CellText(values[yi, xi]);
					return t.Length > 0 ? t : null;
				};

				var si = new SubtotalInfo {
					HasSubtotals = true,
					HeaderRow = headerRow,
					GroupByField = groupCol > 0 ? header(groupCol) : null,
					SubtotalColumns = subtotalCols.Select(c => header(c) ?? ColumnLetter(c)).ToList(),
					FunctionsByColumn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
					GroupKeys = new List<string>(),
					SubtotalRowCount = infos.Count,
					HasGrandTotal = grandTotalRow > 0,
				};
				foreach (int col in subtotalCols) {
					// The function comes from the first subtotal cell in this column in row order;
					// later rows using another function are ignored, and a repeated header name
					// keeps its first entry.
					SubtotalCell cell = infos.Values.SelectMany(l => l).First(x => x.Column == col);
					string colName = header(col) ?? ColumnLetter(col);
					if (!si.FunctionsByColumn.ContainsKey(colName)) si.FunctionsByColumn[colName] = MapSubtotalFunction(cell.Function);
				}
				// 後方互換 (SubtotalColumn/Function は最初の列)
				si.SubtotalColumn = si.SubtotalColumns.FirstOrDefault();
				// The lookup cannot miss because every entry in SubtotalColumns was added as a key
				// above.
				si.Function = si.SubtotalColumn != null ? si.FunctionsByColumn[si.SubtotalColumn] : null;

				if (groupCol > 0)
				{
					foreach (var kv in infos) {
						if (kv.Key == grandTotalRow) continue; // 総計行は対象外
						// The group key is read from the group's first data row, not from the
						// subtotal row itself.
						int yIdx = kv.Value.Min(x => x.StartRow) - r0;
						int xIdx = groupCol - c0;
						if (yIdx >= 0 && yIdx < values.GetLength(0))
							si.GroupKeys.Add(CellText(values[yIdx, xIdx]));
					}
				}
				return si;
			}
			catch (Exception)
			{
				// 小計 API はベストエフォート (ヘッダ補完用)。例外時も HasSubtotals
				//     だけ保証して null を返さない
				return new SubtotalInfo { HasSubtotals = true };
			}
			finally
			{
				// ActiveWorkbook / シート / UsedRange / Rows / Columns を解放する
				ComCleanup.Release(cols);
				ComCleanup.Release(rows);
				ComCleanup.Release(usedRange);
				ComCleanup.Release(sheet);
				ComCleanup.Release(activeWorkbook);
			}
		}
	}
}
