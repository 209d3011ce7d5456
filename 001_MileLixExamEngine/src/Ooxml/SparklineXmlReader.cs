/*
 * Extracts sparkline groups from a worksheet's XML and returns one SparklineInfo for each
 * sparkline. Read opens the package and finds the sheet part. For each group it maps the type
 * attribute to a shape name, collects each sparkline's source and location with $ signs removed,
 * and reads the group's display flags. Tile merges a group's references into one range when they
 * cover a rectangle exactly, so each member also carries the group-wide source and location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Sparklines the Open XML SDK does not expose: shape type, source data, and group markers
    /// (x14:sparklineGroup).
    /// </summary>
    public static class SparklineXmlReader
    {
        public static List<SparklineInfo> Read(string packagePath, string worksheet)
        {
            var result = new List<SparklineInfo>();

            // The package is disposed when Read returns. An unknown sheet, a chart sheet, or a
            // part that cannot be loaded gives an empty list.
            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                var sheet = pkg.FindSheet(worksheet);
                if (sheet == null || sheet.IsChartSheet) return result;

                var doc = pkg.Load(sheet.PartPath);
                if (doc == null || doc.Root == null) return result;

                foreach (var group in OoxmlPackage.Descendants(doc.Root, "sparklineGroup"))
                {
                    var kind = (OoxmlPackage.Attr(group, "type") ?? "line").Trim().ToLowerInvariant();
                    // Only column and stacked are recognised, so any other or missing type is
                    // reported as Line, and stacked becomes WinLoss.
                    var shape = kind == "column" ? "Column"
                              : kind == "stacked" ? "WinLoss"
                              : "Line";

                    var members = new List<KeyValuePair<string, string>>();
                    foreach (var sl in OoxmlPackage.Descendants(group, "sparkline"))
                    {
                        var src = OoxmlPackage.Children(sl, "f").Select(e => e.Value).FirstOrDefault();
                        var loc = OoxmlPackage.Children(sl, "sqref").Select(e => e.Value).FirstOrDefault();
                        // A sparkline with no location is dropped, while a missing source formula
                        // becomes an empty string.
                        if (string.IsNullOrWhiteSpace(loc)) continue;
                        members.Add(new KeyValuePair<string, string>((src ?? string.Empty).Replace("$", string.Empty).Trim(), loc.Replace("$", string.Empty).Trim()));
                    }

                    // Sources are tiled with their sheet prefix and locations without one.
                    var groupSrc = Tile(members.Select(m => m.Key).ToList(), withSheet: true);
                    var groupLoc = Tile(members.Select(m => m.Value).ToList(), withSheet: false);

                    foreach (var m in members)
                    {
                        result.Add(new SparklineInfo
                        {
                            SparklineType = shape,
                            Location = m.Value,
                            SourceData = m.Key,
                            GroupSourceData = groupSrc,
                            GroupLocation = groupLoc,
                            ShowMarkers = Flag(group, "markers"),
                            ShowHigh = Flag(group, "high"),
                            ShowLow = Flag(group, "low"),
                            ShowFirst = Flag(group, "first"),
                            ShowLast = Flag(group, "last"),
                            ShowNegative = Flag(group, "negative")
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collapses a group's per-sparkline references to one range, or null when they do not form a
        /// contiguous block.
        /// </summary>
        public static string Tile(List<string> references, bool withSheet)
        {
            var ranges = new List<A1Range>();
            foreach (var raw in references)
            {
                var r = A1Range.Parse(raw);
                // An unparseable reference, or one whose first row or column is 0, makes the whole
                // group untileable.
                if (r == null || r.FirstRow == 0 || r.FirstColumn == 0) return null;
                ranges.Add(r);
            }
            if (ranges.Count == 0) return null;

            var sheet = ranges[0].Sheet;
            if (ranges.Any(r => !string.Equals(r.Sheet, sheet, StringComparison.OrdinalIgnoreCase))) return null;

            var firstRow = ranges.Min(r => r.FirstRow);
            var lastRow = ranges.Max(r => r.LastRow);
            var firstCol = ranges.Min(r => r.FirstColumn);
            var lastCol = ranges.Max(r => r.LastColumn);

            // Together the two checks prove an exact tiling: the cell counts must add up to the
            // bounding box area, and no two ranges may overlap. Counts alone are not enough,
            // because A1:B1, A1 and B2 add up to 4 cells, the same as the box A1:B2, yet A1 is
            // covered twice and A2 not at all.
            var area = ((long)(lastRow - firstRow + 1)) * (lastCol - firstCol + 1);
            var covered = ranges.Sum(r => (long)(r.LastRow - r.FirstRow + 1) * (r.LastColumn - r.FirstColumn + 1));
            if (covered != area) return null;

            for (var i = 0; i < ranges.Count; i++)
                for (var j = i + 1; j < ranges.Count; j++)
                    if (ranges[i].Overlaps(ranges[j])) return null;

            // A one-cell box is written without a colon, and A1:A3 with B1:B3 gives A1:B3.
            var addr = A1Range.CellName(firstRow, firstCol) + (firstRow == lastRow && firstCol == lastCol ? string.Empty : ":" + A1Range.CellName(lastRow, lastCol));
            if (!withSheet || sheet == null) return addr;

            return Quote(sheet) + "!" + addr;
        }

        /// <summary>
        /// Names made only of letters, digits, underscores and periods stay bare. Others are quoted
        /// and have their inner quotes doubled, so My Sheet's becomes 'My Sheet''s'.
        /// </summary>
        private static string Quote(string sheet)
        {
            return sheet.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')
                ? sheet
                : "'" + sheet.Replace("'", "''") + "'";
        }

        /// <summary>
        /// A missing attribute, or one that ParseBool turns into null, counts as false.
        /// </summary>
        private static bool Flag(System.Xml.Linq.XElement e, string attribute)
        {
            return OoxmlPackage.ParseBool(OoxmlPackage.Attr(e, attribute)) ?? false;
        }
    }
}
