/*
 * Turns worksheet XML into plain display strings. ReadSharedStrings builds the workbook's shared
 * string list, and RichText joins the text runs of a string container. CellText chooses a cell's
 * text by its type attribute. ReadCells walks each cell of a sheet part and filters it by
 * position, loading shared strings only when a kept cell first needs them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads shared strings and cell display text straight from a package's sheet XML.
    /// </summary>
    public static class SheetCellReader
    {
        /// <summary>
        /// Finds the part through the workbook's relationships and falls back to
        /// xl/sharedStrings.xml; an unloadable part gives an empty list. The list order follows the
        /// si elements, which is what the values of type s cells index into.
        /// </summary>
        public static List<string> ReadSharedStrings(OoxmlPackage pkg)
        {
            var result = new List<string>();
            var workbook = pkg.WorkbookPartPath;
            var rels = pkg.GetRelationships(workbook);
            var path = rels.Where(r => r.TargetPath != null && r.Type != null
                                       && r.Type.EndsWith("/sharedStrings", StringComparison.OrdinalIgnoreCase))
                           .Select(r => r.TargetPath)
                           .FirstOrDefault() ?? "xl/sharedStrings.xml";

            var doc = pkg.Load(path);
            if (doc == null || doc.Root == null) return result;

            foreach (var si in OoxmlPackage.Children(doc.Root, "si"))
            {
                result.Add(RichText(si));
            }
            return result;
        }

        public static string RichText(XElement container)
        {
            if (container == null) return null;

            var sb = new StringBuilder();
            foreach (var text in container.Descendants().Where(e => e.Name.LocalName == "t"))
            {
                // Text under rPh elements is skipped, so only the run text itself is joined, in
                // document order.
                if (text.Ancestors().Any(a => a.Name.LocalName == "rPh")) continue;
                sb.Append(text.Value);
            }
            return sb.ToString();
        }

        /// <summary>Reads every cell of the sheet part into an A1 keyed display-text map.</summary>
        public static Dictionary<string, string> ReadCells(OoxmlPackage pkg, string sheetPartPath,
                                                           Func<int, int, bool> include, List<string> sharedStrings = null)
        {
            var cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var doc = pkg.Load(sheetPartPath);
            if (doc == null || doc.Root == null) return cells;

            var sheetData = OoxmlPackage.Children(doc.Root, "sheetData").FirstOrDefault();
            if (sheetData == null) return cells;

            var strings = sharedStrings;
            foreach (var row in OoxmlPackage.Children(sheetData, "row"))
            {
                foreach (var cell in OoxmlPackage.Children(row, "c"))
                {
                    int r, c;
                    // Cells with a missing or unparseable r reference are skipped, as are cells
                    // the filter rejects; a null filter keeps them all.
                    if (!A1Range.TryCell(OoxmlPackage.Attr(cell, "r"), out r, out c)) continue;
                    if (include != null && !include(r, c)) continue;

                    // Shared strings are read at most once per call, and only if some cell passes
                    // the filter and the caller gave no list.
                    if (strings == null) strings = ReadSharedStrings(pkg);
                    var text = CellText(cell, strings);
                    // Null or empty text is left out. A repeated reference keeps the later value,
                    // under a key rebuilt by CellName and compared without case.
                    if (string.IsNullOrEmpty(text)) continue;

                    cells[A1Range.CellName(r, c)] = text;
                }
            }
            return cells;
        }

        public static string CellText(XElement c, List<string> sharedStrings)
        {
            var type = OoxmlPackage.Attr(c, "t");

            if (type == "inlineStr")
                return RichText(OoxmlPackage.Children(c, "is").FirstOrDefault());

            var v = OoxmlPackage.Children(c, "v").FirstOrDefault();
            if (v == null) return null;

            var raw = v.Value;

            switch (type)
            {
                case "s":
                {
                    int idx;
                    // An index that does not parse or falls outside the list, or a null list,
                    // yields null rather than an exception.
                    return (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx)
                            && sharedStrings != null
                            && idx >= 0 && idx < sharedStrings.Count)
                        ? sharedStrings[idx]
                        : null;
                }
                case "b":
                    // Only a stored 1 counts as true, and any other value gives FALSE.
                    return raw == "1" ? "TRUE" : "FALSE";
                default:
                    // Numbers and all other types come back exactly as stored, with no number
                    // formatting applied.
                    return raw;
            }
        }
    }
}
