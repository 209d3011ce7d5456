/*
 * Lists the pivot charts on one named worksheet of the active Excel workbook through late-bound
 * COM calls, keeping each chart that has a non-null PivotLayout and recording its name, linked
 * pivot table name, mapped chart type and worksheet. A failure on one chart skips only that chart,
 * while any other failure returns an empty array. Every COM reference is released in finally
 * blocks, child objects before their parents.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Excel bridge using dynamic late binding.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        // ââ Extended methods ââââââââââââââââââââââââââââ

        public PivotChartInfo[] GetPivotChartInfo(string worksheet)
        {
            // Declared outside the try so the finally block can release whatever was obtained
            // before a later step threw.
            dynamic? wb = null, sheets = null, sheet = null, charts = null;

            try
            {
                wb = App.ActiveWorkbook;
                sheets = wb.Sheets;
                // A worksheet name that is not in the workbook throws here, which lands in the
                // outer catch and returns an empty array.
                sheet = sheets[worksheet];
                charts = sheet.ChartObjects();
                List<PivotChartInfo> list = new List<PivotChartInfo>();
                int count = (int)charts.Count;

                // Excel collections are 1-based, so the index runs from 1 to Count inclusive; zero
                // charts gives an empty array.
                for (int i = 1; i <= count; i++)
                {
                    dynamic? co = null, chart = null;
                    try
                    {
                        co = charts.Item(i);
                        // This continue still runs the finally below, so co and chart are
                        // released.
                        if (co == null) continue;
                        chart = co.Chart;
                        if (chart == null) continue;

                        dynamic? pivotLayout = null, pt = null;
                        try
                        {
                            // PivotLayout is a non-null object when chart has a pivot source
                            pivotLayout = chart.PivotLayout;
                            // Continuing from here runs both finally blocks, releasing the pivot
                            // objects and then the chart objects.
                            if (pivotLayout == null) continue;

                            // Extract linked PivotTable name
                            pt = pivotLayout.PivotTable;
                            // A pivot layout without a table yields a null LinkedPivotTable rather
                            // than skipping the chart.
                            string? linkedPivot = pt != null ? (string)pt.Name : null;

                            // Extract chart type
                            string chartType = MapChartType((int)chart.ChartType);

                            list.Add(new PivotChartInfo
                            {
                                ChartName = (string)co.Name,
                                LinkedPivotTable = linkedPivot,
                                ChartType = chartType,
                                Worksheet = worksheet
                            });
                        }
                        catch (Exception)
                        {
                            // Chart enumeration can hit exceptions for certain chart types
                        }
                        finally
                        {
                            ComCleanup.Release(pt);
                            ComCleanup.Release(pivotLayout);
                        }
                    }
                    finally
                    {
                        ComCleanup.Release(chart);
                        ComCleanup.Release(co);
                    }
                }

                return list.ToArray();
            }
            catch (Exception)
            {
                // Charts already collected are discarded when a failure reaches this catch.
                return Array.Empty<PivotChartInfo>();
            }
            finally
            {
                ComCleanup.Release(charts);
                ComCleanup.Release(sheet);
                ComCleanup.Release(sheets);
                ComCleanup.Release(wb);
            }
        }
    }
}
