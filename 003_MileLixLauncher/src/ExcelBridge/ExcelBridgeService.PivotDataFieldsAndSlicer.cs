using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Implements IExcelBridge via the Excel object model (COM Interop).
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        // --- Pivot Data Field Settings Reader ---
        // Reads the data fields of a pivot table through the Excel COM API.
        
        private static void ReadPivotDataFields(
            dynamic fields,
            List<string> names,
            Dictionary<string, PivotFieldSettings> settings,
            List<PivotDataFieldInfo> dataFields)
        {
            int count = (int)fields.Count;
            
            // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic pf = null;
                try
                {
                    pf = fields[i];
                    string cap = (string)pf.Name;  // e.g. "Sum of Amount"
                    string src = TryString(() => (string)pf.SourceName);  // raw column name
                    // Caption fallback assumes Excel's default "<Function> of <Field>" naming; a
                    // renamed data field keeps its custom caption as the key.
                    if (string.IsNullOrEmpty(src)) src = StripAggregationPrefix(cap);
                    names.Add(src);
                    
                    // A null function code (property unreadable) yields a null label rather than
                    // failing the whole field.
                    string aggLabel = MapConsolidationFunction(TryInt(() => (int)pf.Function));
                    dataFields.Add(new PivotDataFieldInfo
                    {
                        Caption = cap,
                        SourceName = src,
                        Function = aggLabel
                    });
                    
                    // Record settings for fields not yet present
                    if (settings != null && !settings.ContainsKey(src))
                    {
                        settings[src] = new PivotFieldSettings
                        {
                            FieldName = src,
                            AggregationType = aggLabel
                        };
                    }
                }
                catch (Exception) 
                {
                    // Ignore inaccessible fields
                }
                finally
                {
                    // Runs even when reading fails, so each field's COM reference is released on
                    // every path.
                    ComCleanup.Release(pf);
                }
            }
        }

        /// <summary>
        /// Maps Excel XlConsolidationFunction integer codes to aggregation labels.
        /// Unknown codes are returned as their number.
        /// </summary>
        private static string MapConsolidationFunction(int? function)
        {
            if (function == null) return null;

            switch (function.Value)
            {
                case -4157: return "Sum";         // xlSum
                case -4112: return "Count";       // xlCount
                case -4106: return "Average";     // xlAverage
                case -4136: return "Max";         // xlMax
                case -4139: return "Min";         // xlMin
                case -4149: return "Product";     // xlProduct
                case -4113: return "CountNumbers"; // xlCountNumbers
                case -4155: return "StdDev";      // xlStdDev
                case -4156: return "StdDevp";     // xlStdDevp
                case -4164: return "Var";         // xlVar
                case -4165: return "Varp";        // xlVarp
                // Invariant culture keeps negative codes formatted as e.g. "-4100" regardless of
                // the user's locale.
                default:    return function.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string StripAggregationPrefix(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return displayName;
            
            // Remove common aggregation prefixes
            string[] prefixes = new[] { 
                "Sum of ", "Average of ", "Count of ", "Max of ", "Min of ", 
                "Product of ", "StdDev of ", "StdDevp of ", "Var of ", "Varp of ",
                "Count Numbers of "
            };
            
            foreach (string prefix in prefixes)
            {
                // Order matters: "StdDevp of " and "Varp of " can't be shadowed because "StdDev of
                // " and "Var of " need a trailing space right after the shorter word.
                if (displayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return displayName.Substring(prefix.Length);
                }
            }
            
            return displayName; // No prefix found, return as-is
        }
        // --- Slicer API ---
        // Finds non-timeline slicers by source field or caption.
        
        public bool HasSlicer(string field)
        {
            return GetSlicerInfo(field) != null;
        }

        public SlicerInfo GetSlicerInfo(string field)
        {
            var slicers = GetAllSlicers();
            // Blank or whitespace field names never match, even against slicers with empty
            // captions.
            if (slicers == null || string.IsNullOrWhiteSpace(field)) return null;
            // Timeline slicers are excluded; the first match by source field or caption, ignoring
            // case, is returned.
            return slicers.FirstOrDefault(s =>
                !s.IsTimeline && (
                string.Equals(s.SourceField, field, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Caption, field, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
