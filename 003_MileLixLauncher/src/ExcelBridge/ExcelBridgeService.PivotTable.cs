/*
 * Reads one pivot table from a worksheet of the active Excel workbook through late-bound COM calls
 * and returns a PivotTableInfo snapshot of its layout, grand-total flags, value fields and
 * calculated fields, or null. The row, column and filter fields and the data fields all write into
 * one shared FieldSettings dictionary. Data fields and calculated fields each sit in their own try
 * block, so a failure there leaves only that part empty or partly filled while the rest of the
 * result is still returned. Every COM object acquired is released in a finally block.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public PivotTableInfo GetPivotTableInfo(string worksheet, string pivotTableName = null)
        {
            // These are declared outside the try so the outer finally can release whatever was
            // acquired before an exception.
            dynamic ws = null;
            dynamic pivotTables = null;
            dynamic pt = null;
            dynamic wb = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;

                ws = GetSheet(wb, worksheet);
                pivotTables = ws.PivotTables();
                // Returning null here avoids calling Item(1) on an empty collection.
                if ((int)pivotTables.Count == 0) return null;

                // Without a name the first pivot table is used, since COM collections are 1-based.
                pt = pivotTableName != null ? pivotTables.Item(pivotTableName) : pivotTables.Item(1);
                if (pt == null) return null;

                var result = new PivotTableInfo
                {
                    Name = TryString(() => pt.Name),
                    RowFields = new List<string>(),
                    ColumnFields = new List<string>(),
                    ValueFields = new List<string>(),
                    FilterFields = new List<string>(),
                    FieldSettings = new Dictionary<string, PivotFieldSettings>(StringComparer.OrdinalIgnoreCase),
                    CalculatedFields = new List<CalculatedFieldInfo>(),
                    DataFields = new List<PivotDataFieldInfo>()
                };
                result.ShowGrandTotalRows = TryBool(() => (bool)pt.RowGrand);
                result.ShowGrandTotalColumns = TryBool(() => (bool)pt.ColumnGrand);

                ReadFieldCollection(pt, "RowFields", result.RowFields, result.FieldSettings);
                ReadFieldCollection(pt, "ColumnFields", result.ColumnFields, result.FieldSettings);
                // Excel's page fields are report filters, which is why they fill FilterFields.
                ReadFieldCollection(pt, "PageFields", result.FilterFields, result.FieldSettings);

                dynamic dataFields = null;
                try
                {
                    dataFields = pt.DataFields;
                    ReadPivotDataFields(dataFields, result.ValueFields, result.FieldSettings, result.DataFields);
                }
                catch
                {
                }
                finally
                {
                    ComCleanup.Release(dataFields);
                }

                dynamic calculatedFields = null;
                try
                {
                    calculatedFields = pt.CalculatedFields();
                    int calcCount = (int)calculatedFields.Count;
                    // Item is 1-based, so three calculated fields are read as Item(1), Item(2) and
                    // Item(3).
                    for (int i = 1; i <= calcCount; i++)
                    {
                        dynamic calcField = null;
                        try
                        {
                            calcField = calculatedFields.Item(i);
                            result.CalculatedFields.Add(new CalculatedFieldInfo
                            {
                                Name = TryString(() => (string)calcField.Name),
                                Formula = TryString(() => (string)calcField.Formula)
                            });
                        }
                        finally
                        {
                            // Each item is released inside the loop, even when Add throws.
                            ComCleanup.Release(calcField);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    ComCleanup.Release(calculatedFields);
                }

                return result;
            }
            catch
            {
                // Any exception reaching here, for example from GetSheet or Item, yields null.
                return null;
            }
            finally
            {
                // Objects are released in reverse order of acquisition, innermost first.
                ComCleanup.Release(pt);
                ComCleanup.Release(pivotTables);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }
    }
}
