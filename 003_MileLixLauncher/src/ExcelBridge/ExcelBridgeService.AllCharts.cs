/*
 * Reads chart details for one named sheet of the active Excel workbook through late-bound COM
 * calls. The name is first looked up as a chart sheet; if one exists, the result is a single entry
 * flagged as a chart sheet. Otherwise the name is resolved as a worksheet, and each embedded chart
 * object on it is read with ReadChart. Every COM reference obtained is handed to ComCleanup in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Excel桥接服务 - 负责与Excel应用程序的COM交互
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// 从当前Excel工作簿中读取指定工作表的所有图表信息
        /// </summary>
        /// <param name="worksheet">工作表名称</param>
        /// <returns>图表信息列表，如果没有活动工作簿或读取失败返回null</returns>
        public List<ChartInfo> GetAllChartInfo(string worksheet)
        {
            // These are declared outside the try so the finally block can release whichever
            // references were obtained before any failure.
            dynamic sheet = null;
            dynamic workbook = null;
            dynamic chartSheet = null;
            dynamic chartObjs = null;
            dynamic charts = null;

            try
            {
                workbook = App.ActiveWorkbook;
                if (workbook == null) return null;

                var result = new List<ChartInfo>();

                // 1. 尝试直接作为 Chart Sheet 获取 (解决"图3" not found 错误)
                try
                {
                    // The name lookup throws when no chart sheet has that name; the catch turns
                    // this into null so control falls through to the worksheet path.
                    charts = workbook.Charts;
                    chartSheet = charts[worksheet];
                }
                catch
                {
                    chartSheet = null;
                }

                // 2. 如果是 Chart Sheet
                if (chartSheet != null)
                {
                    // A chart sheet has no container object, so null is passed for it, and index 1
                    // is used because it is the only entry.
                    ChartInfo info = ReadChart(chartSheet, null, 1, workbook);
                    info.IsChartSheet = true;
                    info.ChartName = worksheet;
                    result.Add(info);
                    return result;
                }

                // 3. 如果是普通 Worksheet 或 Chart Object
                sheet = GetSheet(workbook, worksheet);
                chartObjs = sheet.ChartObjects();
                int count = (int)chartObjs.Count;

                // Excel collections are 1-based; a count of 0 returns an empty list, not null.
                for (int i = 1; i <= count; i++)
                {
                    dynamic chartObj = null;
                    dynamic chart = null;
                    try
                    {
                        chartObj = chartObjs.Item(i);
                        chart = chartObj.Chart;

                        result.Add(ReadChart(chart, chartObj, i, workbook));
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        ComCleanup.Release(chart);
                        ComCleanup.Release(chartObj);
                    }
                }

                return result;
            }
            catch (Exception)
            {
                // Any failure outside the per-chart loop drops the partial results and returns
                // null, as when no workbook is active.
                return null;
            }
            finally
            {
                ComCleanup.Release(chartObjs);
                ComCleanup.Release(sheet);
                ComCleanup.Release(chartSheet);
                ComCleanup.Release(charts);
                ComCleanup.Release(workbook);
            }
        }
    }
}
