/*
 * Reads the field names of a PivotTable's row, column or page field collection through late-bound
 * COM calls and, when a settings dictionary is given, records each field's layout, blank-line,
 * subtotal and sort options. ReadFieldCollection picks the collection and hands it to
 * ReadPivotFields, which walks it and builds a PivotFieldSettings per field with help from
 * ReadShowSubtotals and MapSortOrder. Failures are swallowed per collection and per field, and
 * each COM object obtained goes to ComCleanup.Release in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        private static void ReadFieldCollection(
            dynamic pt,
            string collection,
            List<string> names,
            Dictionary<string, PivotFieldSettings> settings)
        {
            dynamic fields = null;

            try
            {
                // Any collection name other than "RowFields" or "ColumnFields" falls through to
                // PageFields.
                fields = collection switch
                {
                    "RowFields" => pt.RowFields,
                    "ColumnFields" => pt.ColumnFields,
                    _ => pt.PageFields
                };

                ReadPivotFields(fields, names, settings);
            }
            catch (Exception)
            {
                // Ein fehlerhaftes Feld soll nicht die ganze PivotTable verwerfen.
            }
            finally
            {
                ComCleanup.Release(fields);
            }
        }

        private static void ReadPivotFields(
            dynamic fields,
            List<string> names,
            Dictionary<string, PivotFieldSettings> settings)
        {
            int count = (int)fields.Count;

            // COM collections are 1-based, so indices run from 1 to Count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic pf = null;
                try
                {
                    pf = fields[i];
                    string fieldName = (string)pf.Name;
                    // The name is added before settings are read, so a field whose settings throw
                    // still appears in names.
                    names.Add(fieldName);

                    // With null settings only names are gathered; the finally block still releases
                    // pf.
                    if (settings == null) continue;

                    string layoutForm = null;
                    int? xlFormat = TryInt(() => (int)pf.LayoutForm);
                    if (xlFormat == (int)Excel.XlLayoutFormType.xlTabular)
                    {
                        layoutForm = "Tabular";
                    }
                    else if (xlFormat == (int)Excel.XlLayoutFormType.xlOutline)
                    {
                        bool? compactRow = TryBool(() => (bool)pf.LayoutCompactRow);
                        // Outline layout splits on the compact-row flag; an unreadable flag, or
                        // any layout other than tabular or outline, leaves layoutForm null.
                        layoutForm = compactRow switch
                        {
                            true => "Compact",
                            false => "Outline",
                            _ => null
                        };
                    }

                    // Indexer assignment lets a repeated field name overwrite the earlier entry
                    // instead of throwing.
                    settings[fieldName] = new PivotFieldSettings
                    {
                        FieldName = fieldName,
                        InsertBlankLineAfterLabel = TryBool(() => (bool)pf.LayoutBlankLine),
                        ShowSubtotals = ReadShowSubtotals(pf),
                        SortOrder = MapSortOrder(TryInt(() => (int)pf.AutoSortOrder)),
                        LayoutForm = layoutForm
                    };
                }
                catch (Exception)
                {
                    // Ein fehlerhaftes Feld soll nicht die ganze PivotTable verwerfen.
                }
                finally
                {
                    ComCleanup.Release(pf);
                }
            }
        }

        private static bool? ReadShowSubtotals(dynamic pf)
        {
            try
            {
                // One boolean true among the elements yields true, all others yield false, and a
                // non-array or exception yields null.
                if (pf.Subtotals is not Array values) return null;

                foreach (object value in values)
                {
                    if (value is bool enabled && enabled) return true;
                }

                return false;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unmapped codes are kept as invariant-culture digits, so 5 becomes "5"; null stays null.
        /// </summary>
        private static string MapSortOrder(int? order) => order switch
        {
            1 => "Ascending",
            2 => "Descending",
            -4135 => "Manual",
            _ => order?.ToString(CultureInfo.InvariantCulture)
        };
    }
}
