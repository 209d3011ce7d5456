/*
 * Collects the hyperlinks of one named worksheet in an .xlsx file into HyperlinkInfo records. It
 * opens the package through OoxmlPackage, finds the sheet part and reads its hyperlink elements.
 * It maps relationship ids to targets from the sheet's relationship file. It then asks
 * SheetCellReader only for the top-left cell of each hyperlink range, so that cell's text can be
 * attached to the matching record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads worksheet hyperlinks from an .xlsx package directly from
    /// hyperlinks/hyperlink (ref + r:id to an xl/worksheets/_rels part), with the
    /// cell text pulled per hyperlink ref.
    /// </summary>
    public static class HyperlinkXmlReader
    {
        /// <summary>
        /// Returns an empty list when the sheet is missing, is a chart sheet, has no root element
        /// or has no hyperlinks; the using block disposes the package on every path.
        /// </summary>
        public static List<HyperlinkInfo> Read(string packagePath, string worksheet)
        {
            var result = new List<HyperlinkInfo>();
            using (var package = OoxmlPackage.Open(packagePath))
            {
                var sheet = package.FindSheet(worksheet);
                if (sheet == null || sheet.IsChartSheet) return result;
                var xml = package.Load(sheet.PartPath);
                if (xml == null || xml.Root == null) return result;

                // Children yields nothing for a null element, so a sheet without a hyperlinks
                // block reaches the empty-list return.
                var hyperlinks = OoxmlPackage.Children(xml.Root, "hyperlinks").FirstOrDefault();
                var elements = OoxmlPackage.Children(hyperlinks, "hyperlink").ToList();
                if (elements.Count == 0) return result;

                // External targets live in the sheet part's relationship file.
                var relationships = package.GetRelationships(sheet.PartPath)
                    .Where(r => r.Id != null)
                    .GroupBy(r => r.Id, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

                // Cell contents: only the first cell of each hyperlink range
                // matters for comparison, so load just those.
                var interesting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // This first pass only builds the set of cell names to fetch; refs that
                // A1Range.Parse rejects, or that give a non-positive row or column, add nothing.
                foreach (var element in elements)
                {
                    var range = A1Range.Parse(OoxmlPackage.Attr(element, "ref"));
                    if (range != null && range.FirstRow > 0 && range.FirstColumn > 0)
                        interesting.Add(A1Range.CellName(range.FirstRow, range.FirstColumn));
                }
                // The predicate limits the cells requested to the names gathered above, and the
                // result is looked up by cell name below.
                var cells = SheetCellReader.ReadCells(package, sheet.PartPath,
                    (row, col) => interesting.Contains(A1Range.CellName(row, col)), null);

                foreach (var element in elements)
                {
                    var refText = OoxmlPackage.Attr(element, "ref");
                    var info = new HyperlinkInfo
                    {
                        Reference = refText,
                        SubAddress = Empty(OoxmlPackage.Attr(element, "location")),
                        ScreenTip = Empty(OoxmlPackage.Attr(element, "tooltip")),
                        Display = Empty(OoxmlPackage.Attr(element, "display"))
                    };
                    // Address is set only when the r:id matches one of the sheet's relationships;
                    // location, tooltip and display are kept even without one, with empty strings
                    // turned into null.
                    var relId = OoxmlPackage.RelId(element);
                    if (relId != null
                        && relationships.TryGetValue(relId, out var rel))
                    {
                        info.Address = Empty(rel.Target);
                    }
                    // A range whose first cell is not among the read cells leaves CellText unset.
                    var range = A1Range.Parse(refText);
                    if (range != null && range.FirstRow > 0 && range.FirstColumn > 0)
                    {
                        if (cells.TryGetValue(A1Range.CellName(range.FirstRow, range.FirstColumn), out var cell))
                            info.CellText = cell;
                    }
                    result.Add(info);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps both null and empty to null, so an absent attribute and a blank one look the same
        /// to callers.
        /// </summary>
        private static string Empty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
