/*
 * Builds a ChartInfo snapshot from a COM chart, reading each property through Try helpers so that
 * a failing read leaves that field null instead of aborting. For embedded charts the container
 * object supplies the name and anchor cells. Series are read one at a time, and the first series
 * formula becomes the source range. Each intermediate COM object it fetches (title, pivot layout,
 * series) is released in a finally block.
 */
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using System;
using System.Collections.Generic;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        private ChartInfo ReadChart(dynamic chart, dynamic chartObj, int index, dynamic wb)
        {
            var info = new ChartInfo { Index = index, Series = new List<SeriesInfo>() };
            info.ChartName = chartObj != null ? TryString(() => (string)chartObj.Name) : TryString(() => (string)chart.Name);
            int? ct = TryInt(() => (int)chart.ChartType);
            info.ChartType = ct.HasValue ? MapChartType(ct.Value) : null;
            info.ChartStyle = TryInt(() => (int)chart.ChartStyle);

            if (chartObj != null)
            {
                info.TopLeftCell = ReadAnchorCell(chartObj, true);
                info.BottomRightCell = ReadAnchorCell(chartObj, false);
                // Position mirrors the top-left anchor and stays null when no container object is
                // passed.
                info.Position = info.TopLeftCell;
            }

            info.HasTitle = TryBool(() => (bool)chart.HasTitle);
            if (info.HasTitle == true)
            {
                dynamic t = null;
                try { t = chart.ChartTitle; info.Title = (string)t.Text; } catch { } finally { ComCleanup.Release(t); }
            }

            dynamic pt = null;
            // A chart without a pivot layout gives false; a throwing read gives null, meaning
            // unknown.
            try { pt = chart.PivotLayout; info.IsPivotChart = pt != null; }
            catch { info.IsPivotChart = null; }
            finally { ComCleanup.Release(pt); }

            // 시리즈
            dynamic sc = null;
            try
            {
                sc = chart.SeriesCollection();
                int n = (int)sc.Count;
                // COM collections are 1-based. A failing series is skipped, so the stored indexes
                // can have gaps.
                for (int si = 1; si <= n; si++)
                {
                    dynamic s = null;
                    try { s = sc.Item(si); info.Series.Add(ReadSeries(s, si, wb)); }
                    catch (Exception) { /* 시리즈 단위 실패 무시 */ }
                    finally { ComCleanup.Release(s); }
                }
            }
            catch (Exception) { }
            finally { ComCleanup.Release(sc); }
            // Only the first readable series formula is used; with none, the range stays null.
            info.SourceDataRange = info.Series.Count > 0 ? info.Series[0].Formula : null;

            // 축 (유형: 1 = 항목, 2 = 값 / 그룹: 1 = 기본, 2 = 보조)
            info.PrimaryAxis = ReadAxis(chart, 2, 1);
            info.SecondaryAxis = ReadAxis(chart, 2, 2);
            info.CategoryAxis = ReadAxis(chart, 1, 1);
            return info;
        }
    }
}
