using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;
using static MileLix.ExamEngine.Ooxml.XmlValue;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads tables (<c>xl/tables/tableN.xml</c>, reached through each sheet's tableParts) and
    /// autofilters from a saved package: a table's columns, style options, totals row and filter,
    /// whether it was loaded from a query (its queryTable part and the workbook's connections),
    /// and a sheet's own filter range.
    /// </summary>
    public static class TableXmlReader
    {
        /// <summary>Every table of every worksheet, in sheet order.</summary>
        public static List<TableDefinitionInfo> ReadTables(string packagePath)
        {
            var result = new List<TableDefinitionInfo>();
            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                var connections = ReadConnections(pkg);
                foreach (var sheet in pkg.GetSheets())
                {
                    if (sheet.IsChartSheet) continue;
                    result.AddRange(ReadSheetTables(pkg, sheet, connections));
                }
            }
            return result;
        }

        /// <summary>
        /// The sheet's own filter range (TableName null), then the filter of each table on the sheet
        /// that shows its filter buttons. Empty for a missing sheet or a chart sheet.
        /// </summary>
        public static List<AutoFilterInfo> ReadAutoFilters(string packagePath, string worksheet)
        {
            var result = new List<AutoFilterInfo>();
            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                var sheet = pkg.FindSheet(worksheet);
                if (sheet == null || sheet.IsChartSheet) return result;
                var filter = Child(pkg.Load(sheet.PartPath)?.Root, "autoFilter");
                if (filter != null)
                {
                    // The column names of a sheet filter are the cells of its first row.
                    var names = new List<string>();
                    var range = A1Range.Parse(OoxmlPackage.Attr(filter, "ref"));
                    if (range != null && range.FirstRow > 0)
                    {
                        var cells = SheetCellReader.ReadCells(pkg, sheet.PartPath,
                            (row, col) => row == range.FirstRow && col >= range.Column1 && col <= range.Column2);
                        for (var col = range.Column1; col <= range.Column2; col++)
                            names.Add(cells.TryGetValue(A1Range.CellName(range.FirstRow, col), out var text) ? text : null);
                    }
                    result.Add(ReadFilter(filter, sheet.Name, null, names));
                }
                result.AddRange(ReadSheetTables(pkg, sheet, null).Where(t => t.AutoFilter != null).Select(t => t.AutoFilter));
            }
            return result;
        }

        private static IEnumerable<TableDefinitionInfo> ReadSheetTables(OoxmlPackage pkg, OoxmlPackage.SheetPart sheet, Dictionary<string, string> connections)
        {
            var parts = OoxmlPackage.Children(Child(pkg.Load(sheet.PartPath)?.Root, "tableParts"), "tablePart");
            foreach (var part in parts)
            {
                var path = pkg.ResolveRelationship(sheet.PartPath, OoxmlPackage.RelId(part));
                var root = pkg.Load(path)?.Root;
                if (root == null) continue;

                var style = Child(root, "tableStyleInfo");
                var table = new TableDefinitionInfo
                {
                    // Excel names a table by its displayName; name is the fallback.
                    Name = OoxmlPackage.Attr(root, "displayName") ?? OoxmlPackage.Attr(root, "name"),
                    Worksheet = sheet.Name,
                    Reference = OoxmlPackage.Attr(root, "ref"),
                    HeaderRowCount = XmlValue.Int(root, "headerRowCount", 1),
                    TotalsRowCount = XmlValue.Int(root, "totalsRowCount", 0),
                    TableType = OoxmlPackage.Attr(root, "tableType") ?? "worksheet",
                    StyleName = OoxmlPackage.Attr(style, "name"),
                    ShowFirstColumn = XmlValue.Bool(style, "showFirstColumn", false),
                    ShowLastColumn = XmlValue.Bool(style, "showLastColumn", false),
                    ShowRowStripes = XmlValue.Bool(style, "showRowStripes", false),
                    ShowColumnStripes = XmlValue.Bool(style, "showColumnStripes", false)
                };
                foreach (var column in OoxmlPackage.Children(Child(root, "tableColumns"), "tableColumn"))
                {
                    table.Columns.Add(new TableColumnDefinitionInfo
                    {
                        Name = OoxmlPackage.Attr(column, "name"),
                        TotalsRowFunction = OoxmlPackage.Attr(column, "totalsRowFunction"),
                        TotalsRowLabel = OoxmlPackage.Attr(column, "totalsRowLabel"),
                        TotalsRowFormula = Child(column, "totalsRowFormula")?.Value
                    });
                }
                // A table whose filter buttons are off has no autoFilter element.
                var filter = Child(root, "autoFilter");
                if (filter != null) table.AutoFilter = ReadFilter(filter, sheet.Name, table.Name, table.Columns.Select(c => c.Name).ToList());

                if (connections != null && table.TableType == "queryTable")
                {
                    var query = pkg.GetRelationships(path).FirstOrDefault(r => r.TargetPath != null && r.Type != null
                        && r.Type.EndsWith("/queryTable", StringComparison.OrdinalIgnoreCase));
                    table.QueryTableConnectionId = OoxmlPackage.Attr(query == null ? null : pkg.Load(query.TargetPath)?.Root, "connectionId");
                    // Left null when the connection is not in the workbook's connections part.
                    if (table.QueryTableConnectionId != null && connections.TryGetValue(table.QueryTableConnectionId, out var name))
                        table.ConnectionName = name;
                }
                yield return table;
            }
        }

        /// <summary>The workbook's connections (<c>xl/connections.xml</c>) by id.</summary>
        private static Dictionary<string, string> ReadConnections(OoxmlPackage pkg)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var rel = pkg.GetRelationships(pkg.WorkbookPartPath).FirstOrDefault(r => r.TargetPath != null && r.Type != null
                && r.Type.EndsWith("/connections", StringComparison.OrdinalIgnoreCase));
            var root = rel == null ? null : pkg.Load(rel.TargetPath)?.Root;
            foreach (var connection in OoxmlPackage.Children(root, "connection"))
            {
                var id = OoxmlPackage.Attr(connection, "id");
                if (id != null) result[id] = OoxmlPackage.Attr(connection, "name");
            }
            return result;
        }

        /// <summary>
        /// One autoFilter element. Each filterColumn becomes a column of kind values, custom, top10,
        /// dynamic, color or icon; one with no criteria (a button only) is of kind none.
        /// </summary>
        private static AutoFilterInfo ReadFilter(XElement filter, string worksheet, string tableName, List<string> names)
        {
            var info = new AutoFilterInfo
            {
                Worksheet = worksheet,
                TableName = tableName,
                Reference = OoxmlPackage.Attr(filter, "ref"),
                Range = OoxmlPackage.Attr(filter, "ref"),
                ColumnNames = names
            };
            foreach (var element in OoxmlPackage.Children(filter, "filterColumn"))
            {
                // colId counts from the filter range's first column.
                var index = XmlValue.Int(element, "colId", 0);
                var column = new FilterColumnInfo { ColumnIndex = index, ColumnName = index < names.Count ? names[index] : null, Kind = "none" };
                var values = Child(element, "filters");
                var custom = Child(element, "customFilters");
                var top = Child(element, "top10");
                var dynamic = Child(element, "dynamicFilter");
                if (values != null)
                {
                    column.Kind = "values";
                    column.IncludesBlank = XmlValue.Bool(values, "blank", false);
                    column.Values.AddRange(OoxmlPackage.Children(values, "filter").Select(f => OoxmlPackage.Attr(f, "val")));
                    // A date group reads as its parts from the year down, e.g. "2024-3".
                    column.DateGroups.AddRange(OoxmlPackage.Children(values, "dateGroupItem").Select(d => string.Join("-",
                        new[] { "year", "month", "day", "hour", "minute", "second" }.Select(a => OoxmlPackage.Attr(d, a)).Where(v => v != null))));
                }
                else if (custom != null)
                {
                    column.Kind = "custom";
                    column.CustomAnd = XmlValue.Bool(custom, "and", false);
                    // The operator is kept as written; a missing one means equal.
                    column.Criteria.AddRange(OoxmlPackage.Children(custom, "customFilter").Select(c => new FilterCriterionInfo
                    {
                        Operator = OoxmlPackage.Attr(c, "operator"),
                        Value = OoxmlPackage.Attr(c, "val")
                    }));
                }
                else if (top != null)
                {
                    column.Kind = "top10";
                    column.Top = XmlValue.Bool(top, "top", true);
                    column.Percent = XmlValue.Bool(top, "percent", false);
                    column.TopValue = XmlValue.Double(top, "val");
                }
                else if (dynamic != null)
                {
                    column.Kind = "dynamic";
                    column.DynamicType = OoxmlPackage.Attr(dynamic, "type");
                }
                else if (Child(element, "colorFilter") != null) column.Kind = "color";
                else if (Child(element, "iconFilter") != null) column.Kind = "icon";
                info.FilterColumns.Add(column);
            }
            return info;
        }
    }
}
