/*
 * Opens the saved package, finds the named worksheet, and builds one PivotTableDefinitionInfo for
 * each part related from that sheet by a pivot-table relationship. ReadPivotTables first maps the
 * workbook's cacheId values to cache definition parts. ReadPivotTable then resolves each pivot's
 * cache and copies the source and cache fields out of it through ReadCacheField. It overlays each
 * field's axis, caption and item state from the pivot's own pivotFields through ApplyPivotField,
 * and records row and column field order. ItemLabel turns shared and group item elements into
 * display text, and a pivot or cache part that cannot be loaded raises InvalidDataException
 * instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads PivotTable definitions AND their cache definitions straight out of the
    /// saved .xlsx package: source, fields, groups, group intervals, discrete groups,
    /// item selection and computed fields.
    /// </summary>
    public static class PivotTableXmlReader
    {
        /// <summary>
        /// Relationship types are matched by suffix, case-insensitively, so any type URI ending in
        /// this segment counts.
        /// </summary>
        private const string PivotTableRelType = "/pivotTable";
        private const string PivotCacheDefinitionRelType = "/pivotCacheDefinition";

        /// <summary>
        /// Reads every pivot table on the sheet. Returns an empty list for chart
        /// sheets and sheets without pivots. Throws if the package cannot be opened --
        /// the engine decides what to do with that.
        /// </summary>
        public static List<PivotTableDefinitionInfo> ReadPivotTables(string packagePath, string worksheet)
        {
            var result = new List<PivotTableDefinitionInfo>();
            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                var sheet = pkg.FindSheet(worksheet);
                // An unknown sheet name and a chart sheet both give the empty list rather than an
                // error.
                if (sheet == null || sheet.IsChartSheet)
                {
                    return result;
                }

                // The map is built once per call and shared by every pivot on the sheet, because
                // cacheId-to-part mapping is held at workbook level.
                var cachePartByCacheId = ReadWorkbookPivotCaches(pkg);

                foreach (var rel in pkg.GetRelationships(sheet.PartPath))
                {
                    if (rel.TargetPath == null || rel.Type == null ||
                        !rel.Type.EndsWith(PivotTableRelType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var doc = pkg.Load(rel.TargetPath);
                    if (doc == null || doc.Root == null)
                    {
                        // A pivot relationship whose part cannot be loaded is treated as a broken
                        // package, unlike a sheet that simply has no pivots.
                        throw new InvalidDataException(
                            "PivotTable part '" + rel.TargetPath + "' of sheet '" + sheet.Name + "' is missing.");
                    }

                    // Results follow the order in which the sheet's relationships are returned.
                    result.Add(ReadPivotTable(pkg, sheet.Name, rel.TargetPath, doc.Root, cachePartByCacheId));
                }
            }

            return result;
        }

        /// <summary>
        /// Maps cacheId -> pivotCacheDefinition part path via the workbook.
        /// </summary>
        private static Dictionary<int, string> ReadWorkbookPivotCaches(OoxmlPackage pkg)
        {
            var map = new Dictionary<int, string>();
            var workbookPart = pkg.WorkbookPartPath;
            var workbook = pkg.Load(workbookPart);
            // Without a workbook part no cacheId can be resolved, so ReadPivotTable falls back to
            // each pivot's own cache relationship.
            if (workbook == null || workbook.Root == null)
            {
                return map;
            }

            var pivotCaches = OoxmlPackage.Children(workbook.Root, "pivotCaches").FirstOrDefault();
            foreach (var pivotCache in OoxmlPackage.Children(pivotCaches, "pivotCache"))
            {
                int cacheId;
                var target = pkg.ResolveRelationship(workbookPart, OoxmlPackage.RelId(pivotCache));
                // Entries whose relationship does not resolve or whose cacheId is not an integer
                // are dropped; for a repeated cacheId the first entry wins.
                if (target != null && TryInt(OoxmlPackage.Attr(pivotCache, "cacheId"), out cacheId) && !map.ContainsKey(cacheId))
                {
                    map[cacheId] = target;
                }
            }

            return map;
        }

        private static PivotTableDefinitionInfo ReadPivotTable(
            OoxmlPackage pkg, string sheetName, string pivotPart, XElement root, Dictionary<int, string> cacheParts)
        {
            var pivot = new PivotTableDefinitionInfo
            {
                Name = OoxmlPackage.Attr(root, "name"),
                Worksheet = sheetName,
                Location = OoxmlPackage.Attr(OoxmlPackage.Children(root, "location").FirstOrDefault(), "ref"),
            };

            int cacheId;
            // CacheId stays unset when the attribute is missing or not an integer, which sends the
            // lookup straight to the relationship fallback below.
            if (TryInt(OoxmlPackage.Attr(root, "cacheId"), out cacheId))
            {
                pivot.CacheId = cacheId;
            }

            // Resolve the cache definition: workbook pivotCaches first, then the
            // pivot's own relationship as a fallback.
            string cachePart = null;
            if (pivot.CacheId.HasValue)
            {
                cacheParts.TryGetValue(pivot.CacheId.Value, out cachePart);
            }
            if (cachePart == null)
            {
                // The first cache-definition relationship of the pivot part is used; with none,
                // cachePart stays null and the exception below is thrown.
                cachePart = pkg.GetRelationships(pivotPart)
                    .FirstOrDefault(r => r.TargetPath != null && r.Type != null &&
                                         r.Type.EndsWith(PivotCacheDefinitionRelType, StringComparison.OrdinalIgnoreCase))
                    ?.TargetPath;
            }

            var cacheDoc = cachePart == null ? null : pkg.Load(cachePart);
            if (cacheDoc == null || cacheDoc.Root == null)
            {
                throw new InvalidDataException(
                    "The pivot cache of PivotTable '" + pivot.Name + "' (cacheId " + pivot.CacheId + ") is missing.");
            }

            var cacheRoot = cacheDoc.Root;
            var cacheSource = OoxmlPackage.Children(cacheRoot, "cacheSource").FirstOrDefault();
            pivot.CacheSourceType = OoxmlPackage.Attr(cacheSource, "type");
            var worksheetSource = OoxmlPackage.Children(cacheSource, "worksheetSource").FirstOrDefault();
            if (worksheetSource != null)
            {
                var name = OoxmlPackage.Attr(worksheetSource, "name");
                var sheet = OoxmlPackage.Attr(worksheetSource, "sheet");
                var reference = OoxmlPackage.Attr(worksheetSource, "ref");
                // Example: a non-empty name such as "SalesTbl" wins outright; otherwise sheet
                // "Data" and ref "A1:D20" give "Data!A1:D20", and with no sheet only "A1:D20" is
                // kept.
                pivot.SourceReference = !string.IsNullOrEmpty(name) ? name
                                      : string.IsNullOrEmpty(sheet) ? reference
                                      : sheet + "!" + reference;
            }

            var cacheFields = OoxmlPackage.Children(cacheRoot, "cacheFields").FirstOrDefault();
            int index = 0;
            // Each field gets its zero-based position in cacheFields as Index, the same position
            // ApplyPivotField uses below to pair it with a pivotField element.
            foreach (var cacheField in OoxmlPackage.Children(cacheFields, "cacheField"))
            {
                pivot.Fields.Add(ReadCacheField(cacheField, index++));
            }

            var pivotFields = OoxmlPackage.Children(root, "pivotFields").FirstOrDefault();
            index = 0;
            foreach (var pivotField in OoxmlPackage.Children(pivotFields, "pivotField"))
            {
                // pivotField elements are paired with cache fields by position; any beyond the
                // number of cache fields are ignored, and cache fields without a partner keep only
                // their cache values.
                if (index < pivot.Fields.Count)
                {
                    ApplyPivotField(pivot.Fields[index], pivotField);
                }
                index++;
            }

            // Field indexes are stored as written, without checking them against Fields.Count.
            ReadFieldOrder(OoxmlPackage.Children(root, "rowFields").FirstOrDefault(), pivot.RowFieldIndexes);
            ReadFieldOrder(OoxmlPackage.Children(root, "colFields").FirstOrDefault(), pivot.ColumnFieldIndexes);

            return pivot;
        }

        private static PivotCacheFieldInfo ReadCacheField(XElement cacheField, int index)
        {
            // IsDatabaseField defaults to true when ParseBool yields null; a field counts as a
            // formula field whenever its formula attribute is non-empty.
            var info = new PivotCacheFieldInfo
            {
                Index = index,
                Name = OoxmlPackage.Attr(cacheField, "name"),
                IsDatabaseField = OoxmlPackage.ParseBool(OoxmlPackage.Attr(cacheField, "databaseField")) ?? true,
                IsFormulaField = !string.IsNullOrEmpty(OoxmlPackage.Attr(cacheField, "formula")),
            };

            var sharedItems = OoxmlPackage.Children(cacheField, "sharedItems").FirstOrDefault();
            if (sharedItems != null)
            {
                // Each child of sharedItems becomes one label in document order, so a label's
                // position matches the x index that pivot items use later.
                info.SharedItems = sharedItems.Elements().Select(ItemLabel).ToList();
            }

            var fieldGroup = OoxmlPackage.Children(cacheField, "fieldGroup").FirstOrDefault();
            if (fieldGroup == null)
            {
                return info;
            }

            int parsedInt;
            if (TryInt(OoxmlPackage.Attr(fieldGroup, "base"), out parsedInt)) info.GroupBase = parsedInt;
            if (TryInt(OoxmlPackage.Attr(fieldGroup, "par"), out parsedInt)) info.GroupParent = parsedInt;

            // Discrete grouping is flagged by the mere presence of discretePr; its content is not
            // read.
            info.IsDiscreteGroup = OoxmlPackage.Children(fieldGroup, "discretePr").Any();

            var rangePr = OoxmlPackage.Children(fieldGroup, "rangePr").FirstOrDefault();
            if (rangePr != null)
            {
                var groupBy = OoxmlPackage.Attr(rangePr, "groupBy");
                // An empty or whitespace groupBy is reported as "range"; any other value is
                // trimmed but not validated.
                info.GroupBy = string.IsNullOrWhiteSpace(groupBy) ? "range" : groupBy.Trim();

                // autoStart and autoEnd default to true and groupInterval to 1.0 when absent;
                // start and end numbers stay null when missing or non-numeric, while the dates are
                // kept as raw text.
                info.AutoStart = OoxmlPackage.ParseBool(OoxmlPackage.Attr(rangePr, "autoStart")) ?? true;
                info.AutoEnd = OoxmlPackage.ParseBool(OoxmlPackage.Attr(rangePr, "autoEnd")) ?? true;
                info.StartNum = ParseDouble(OoxmlPackage.Attr(rangePr, "startNum"));
                info.EndNum = ParseDouble(OoxmlPackage.Attr(rangePr, "endNum"));
                info.StartDate = OoxmlPackage.Attr(rangePr, "startDate");
                info.EndDate = OoxmlPackage.Attr(rangePr, "endDate");
                info.GroupInterval = ParseDouble(OoxmlPackage.Attr(rangePr, "groupInterval")) ?? 1.0;
            }

            var groupItems = OoxmlPackage.Children(fieldGroup, "groupItems").FirstOrDefault();
            if (groupItems != null)
            {
                // When present, GroupItems take precedence over SharedItems as the label source in
                // ApplyPivotField.
                info.GroupItems = groupItems.Elements().Select(ItemLabel).ToList();
            }

            return info;
        }

        private static void ApplyPivotField(PivotCacheFieldInfo field, XElement pivotField)
        {
            // Axis and caption are copied as raw attribute text; dataField defaults to false.
            field.Axis = OoxmlPackage.Attr(pivotField, "axis");
            field.IsDataField = OoxmlPackage.ParseBool(OoxmlPackage.Attr(pivotField, "dataField")) ?? false;
            field.Caption = OoxmlPackage.Attr(pivotField, "name");

            var items = OoxmlPackage.Children(pivotField, "items").FirstOrDefault();
            // Without an items element, field.Items is left as it was.
            if (items == null)
            {
                return;
            }

            // Grouped fields look labels up in their group items and others in shared items; for
            // example x="2" with labels East, West, North gives North.
            var labels = field.GroupItems.Count > 0 ? field.GroupItems : field.SharedItems;
            field.Items = new List<PivotItemStateInfo>();
            foreach (var item in OoxmlPackage.Children(items, "item"))
            {
                // Totals (default/sum/blank rows) have no selection state that matters here.
                var itemType = OoxmlPackage.Attr(item, "t");
                // An item with no t attribute or with t="data" is a real item; every other item
                // type is skipped.
                if (!string.IsNullOrEmpty(itemType) && !string.Equals(itemType, "data", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int itemIndex;
                bool hasIndex = TryInt(OoxmlPackage.Attr(item, "x"), out itemIndex);
                // A missing or out-of-range x still adds the item, with a null Label (and a null
                // Index when x is absent); sd defaults to true and h to false.
                field.Items.Add(new PivotItemStateInfo
                {
                    Index = hasIndex ? itemIndex : (int?)null,
                    Label = hasIndex && itemIndex >= 0 && itemIndex < labels.Count ? labels[itemIndex] : null,
                    Caption = OoxmlPackage.Attr(item, "n"),
                    ShowDetail = OoxmlPackage.ParseBool(OoxmlPackage.Attr(item, "sd")) ?? true,
                    Hidden = OoxmlPackage.ParseBool(OoxmlPackage.Attr(item, "h")) ?? false,
                });
            }
        }

        private static void ReadFieldOrder(XElement fields, List<int> target)
        {
            foreach (var field in OoxmlPackage.Children(fields, "field"))
            {
                int fieldIndex;
                // field elements whose x is not an integer are skipped, so the list can be shorter
                // than the number of elements.
                if (TryInt(OoxmlPackage.Attr(field, "x"), out fieldIndex))
                {
                    target.Add(fieldIndex);
                }
            }
        }

        /// <summary>
        /// A shared/group item value as it would be displayed: strings as-is, numbers as
        /// invariant text, booleans as TRUE/FALSE, blanks as "(blank)".
        /// </summary>
        internal static string ItemLabel(XElement item)
        {
            var value = OoxmlPackage.Attr(item, "v");
            switch (item.Name.LocalName)
            {
                // Numbers are reparsed and printed in round-trip form, so "1.50" becomes "1.5";
                // text that does not parse is returned unchanged.
                case "n":
                    double number;
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        ? number.ToString("R", CultureInfo.InvariantCulture) : value;
                case "d":
                    // xsd:dateTime -- only the date when there is no time part.
                    DateTime moment;
                    // The value is converted to UTC before the time-of-day test, so the date-only
                    // form appears only when the UTC time is exactly midnight.
                    if (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out moment))
                    {
                        return moment.TimeOfDay == TimeSpan.Zero
                            ? moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            : moment.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    return value;
                case "b":
                    var flag = OoxmlPackage.ParseBool(value);
                    // An unparsable boolean falls back to the raw attribute text.
                    return flag == null ? value : (flag.Value ? "TRUE" : "FALSE");
                case "m":
                    // Missing-value items always display as (blank), whatever attributes they
                    // carry.
                    return "(blank)";
                default: // "s" and anything else: the raw string.
                    return value;
            }
        }

        private static bool TryInt(string text, out int value)
        {
            // Invariant culture keeps parsing independent of regional settings; null or
            // non-numeric text returns false.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static double? ParseDouble(string text)
        {
            // Blank and unparsable text both yield null, so callers can apply their own defaults
            // with ??.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : (double?)null;
        }
    }
}
