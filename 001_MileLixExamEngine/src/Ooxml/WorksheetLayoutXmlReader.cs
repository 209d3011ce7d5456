/*
 * Reads one sheet's layout out of a saved package without Excel. Read opens the package, finds the
 * sheet, and loads both the workbook root and the sheet part's root. It then passes the sheet root
 * to ReadView, ReadPageSetup and ReadHeaderFooter, each building one DTO from elements that may be
 * absent. ReadPageSetup also takes the workbook root and the sheet's position in the workbook's
 * sheet list, because print areas and print titles are stored as workbook-level defined names
 * keyed by that position. XmlValue supplies the shared lookups: a first child by local name, and
 * attribute parsers that fall back to a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;
using static MileLix.ExamEngine.Ooxml.XmlValue;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads a sheet's layout from a saved package: its state (from the workbook's sheet list), its
    /// first sheet view and pane, its page setup (pageSetup, pageMargins, printOptions, the
    /// fitToPage flag of sheetPr and the sheet's Print_Area / Print_Titles names) and its
    /// header/footer. Attributes that are absent take the file format's defaults.
    /// </summary>
    public static class WorksheetLayoutXmlReader
    {
        /// <summary>
        /// Returns a WorksheetLayoutInfo whether or not the sheet exists. View, PageSetup and
        /// HeaderFooter are filled only after the sheet is found, and the same three readers run
        /// for worksheets and chart sheets alike.
        /// </summary>
        public static WorksheetLayoutInfo Read(string packagePath, string worksheet)
        {
            var info = new WorksheetLayoutInfo { Worksheet = worksheet };
            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                var sheet = pkg.FindSheet(worksheet);
                // A missing sheet is reported through SheetFound, not as an exception.
                if (sheet == null) return info;
                info.SheetFound = true;
                // Reports the name as the package spells it rather than as requested.
                info.Worksheet = sheet.Name;
                info.IsChartSheet = sheet.IsChartSheet;

                var workbook = pkg.Load(pkg.WorkbookPartPath).Root;
                // The print names' localSheetId is the sheet's position among all sheet elements.
                var sheets = OoxmlPackage.Children(OoxmlPackage.FirstDescendant(workbook, "sheets"), "sheet").ToList();
                // The match ignores case. The index is -1 when no sheet element carries the name;
                // State then stays "visible", and ReadPageSetup looks for localSheetId "-1", which
                // matches no print names.
                var index = sheets.FindIndex(s => string.Equals(OoxmlPackage.Attr(s, "name"), sheet.Name, StringComparison.OrdinalIgnoreCase));
                info.State = (index < 0 ? null : OoxmlPackage.Attr(sheets[index], "state")) ?? "visible";

                var root = pkg.Load(sheet.PartPath)?.Root;
                info.View = ReadView(root);
                info.PageSetup = ReadPageSetup(root, workbook, index);
                info.HeaderFooter = ReadHeaderFooter(root);
            }
            return info;
        }

        /// <summary>
        /// Reads only the first sheetView. With no pane element, PaneState stays null and both
        /// splits read 0; a pane with state="frozen" and ySplit="1" gives PaneState "frozen",
        /// YSplit 1 and XSplit 0.
        /// </summary>
        private static SheetViewInfo ReadView(XElement root)
        {
            var view = Child(Child(root, "sheetViews"), "sheetView");
            var pane = Child(view, "pane");
            return new SheetViewInfo
            {
                View = OoxmlPackage.Attr(view, "view") ?? "normal",
                ShowFormulas = XmlValue.Bool(view, "showFormulas", false),
                ShowGridLines = XmlValue.Bool(view, "showGridLines", true),
                ShowHeadings = XmlValue.Bool(view, "showRowColHeaders", true),
                ZoomScale = XmlValue.Int(view, "zoomScale", 100),
                // A pane without a state attribute is a split, the schema's default.
                PaneState = pane == null ? null : OoxmlPackage.Attr(pane, "state") ?? "split",
                XSplit = XmlValue.Double(pane, "xSplit") ?? 0,
                YSplit = XmlValue.Double(pane, "ySplit") ?? 0,
                TopLeftCell = OoxmlPackage.Attr(view, "topLeftCell")
            };
        }

        /// <summary>
        /// Builds the print settings from the sheet root's pageSetup, pageMargins and printOptions,
        /// then scans the workbook's definedNames for print names scoped to sheetIndex.
        /// </summary>
        private static PageSetupInfo ReadPageSetup(XElement root, XElement workbook, int sheetIndex)
        {
            var setup = Child(root, "pageSetup");
            var margins = Child(root, "pageMargins");
            var options = Child(root, "printOptions");
            var info = new PageSetupInfo
            {
                // "default" and a missing attribute both mean portrait.
                Orientation = OoxmlPackage.Attr(setup, "orientation") == "landscape" ? "landscape" : "portrait",
                PaperSize = XmlValue.Int(setup, "paperSize", 1),
                FitToPage = XmlValue.Bool(Child(Child(root, "sheetPr"), "pageSetUpPr"), "fitToPage", false),
                Scale = XmlValue.Int(setup, "scale", 100),
                FitToWidth = XmlValue.Int(setup, "fitToWidth", 1),
                FitToHeight = XmlValue.Int(setup, "fitToHeight", 1),
                // Without pageMargins the sheet has Excel's Normal margins.
                MarginTop = XmlValue.Double(margins, "top") ?? 0.75,
                MarginBottom = XmlValue.Double(margins, "bottom") ?? 0.75,
                MarginLeft = XmlValue.Double(margins, "left") ?? 0.7,
                MarginRight = XmlValue.Double(margins, "right") ?? 0.7,
                MarginHeader = XmlValue.Double(margins, "header") ?? 0.3,
                MarginFooter = XmlValue.Double(margins, "footer") ?? 0.3,
                CenterHorizontally = XmlValue.Bool(options, "horizontalCentered", false),
                CenterVertically = XmlValue.Bool(options, "verticalCentered", false),
                PrintGridlines = XmlValue.Bool(options, "gridLines", false),
                PrintHeadings = XmlValue.Bool(options, "headings", false),
                BlackAndWhite = XmlValue.Bool(setup, "blackAndWhite", false),
                Draft = XmlValue.Bool(setup, "draft", false),
                PageOrder = OoxmlPackage.Attr(setup, "pageOrder") ?? "downThenOver",
                // firstPageNumber counts only with useFirstPageNumber; otherwise numbering is automatic.
                FirstPageNumber = XmlValue.Bool(setup, "useFirstPageNumber", false) ? XmlValue.Int(setup, "firstPageNumber", 1) : (int?)null,
                CellComments = OoxmlPackage.Attr(setup, "cellComments") ?? "none",
                Errors = OoxmlPackage.Attr(setup, "errors") ?? "displayed"
            };

            var titleRows = new List<string>();
            var titleColumns = new List<string>();
            // localSheetId is compared as text, so the index is formatted invariantly; index 2
            // matches localSheetId="2".
            var local = sheetIndex.ToString(CultureInfo.InvariantCulture);
            foreach (var name in OoxmlPackage.Children(Child(workbook, "definedNames"), "definedName"))
            {
                // Skips global names and names scoped to other sheets, so another sheet's
                // Print_Area is never picked up.
                if (OoxmlPackage.Attr(name, "localSheetId") != local) continue;
                var what = OoxmlPackage.Attr(name, "name");
                if (string.Equals(what, "_xlnm.Print_Area", StringComparison.OrdinalIgnoreCase))
                {
                    // If the same sheet has more than one Print_Area name, each overwrites the
                    // last, so the final one wins.
                    info.PrintArea = name.Value;
                }
                else if (string.Equals(what, "_xlnm.Print_Titles", StringComparison.OrdinalIgnoreCase))
                {
                    // One name holds both the rows and the columns to repeat: "Sheet1!$A:$A,Sheet1!$1:$2".
                    foreach (var area in A1Range.SplitAreas(name.Value))
                    {
                        // Each area is sorted by shape. Whole rows such as Sheet1!$1:$2 go to the
                        // title rows and whole columns such as Sheet1!$A:$A to the title columns.
                        // An area that is neither, or that A1Range.Parse cannot read, is dropped.
                        var range = A1Range.Parse(area);
                        if (range != null && range.IsWholeRows) titleRows.Add(area);
                        else if (range != null && range.IsWholeColumns) titleColumns.Add(area);
                    }
                }
            }
            // The areas are joined back with commas, and the property is null rather than empty
            // when none matched. The example above gives PrintTitleRows "Sheet1!$1:$2" and
            // PrintTitleColumns "Sheet1!$A:$A".
            info.PrintTitleRows = titleRows.Count == 0 ? null : string.Join(",", titleRows);
            info.PrintTitleColumns = titleColumns.Count == 0 ? null : string.Join(",", titleColumns);
            return info;
        }

        /// <summary>
        /// Header and footer texts are the elements' strings as written, formatting codes included.
        /// A missing element gives null, and a missing headerFooter gives false for both flags.
        /// </summary>
        private static HeaderFooterInfo ReadHeaderFooter(XElement root)
        {
            var hf = Child(root, "headerFooter");
            return new HeaderFooterInfo
            {
                DifferentFirst = XmlValue.Bool(hf, "differentFirst", false),
                DifferentOddEven = XmlValue.Bool(hf, "differentOddEven", false),
                OddHeader = Child(hf, "oddHeader")?.Value,
                OddFooter = Child(hf, "oddFooter")?.Value,
                FirstHeader = Child(hf, "firstHeader")?.Value,
                FirstFooter = Child(hf, "firstFooter")?.Value
            };
        }
    }

    /// <summary>An element's first child of a name, and typed attribute values with the caller's default for a missing or unreadable one.</summary>
    internal static class XmlValue
    {
        /// <summary>
        /// Matches by local name through OoxmlPackage.Children and keeps only the first match, so
        /// later repeats of an element are ignored.
        /// </summary>
        public static XElement Child(XElement element, string localName)
        {
            return OoxmlPackage.Children(element, localName).FirstOrDefault();
        }

        /// <summary>
        /// A missing or unparsable value yields defaultValue, so callers pass the schema's default;
        /// for example, showGridLines defaults to true.
        /// </summary>
        public static bool Bool(XElement element, string name, bool defaultValue)
        {
            return OoxmlPackage.ParseBool(OoxmlPackage.Attr(element, name)) ?? defaultValue;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Integer. A sign and surrounding
        /// spaces are accepted, but "12.5", "1,000" or a value beyond Int32's range fails and
        /// yields defaultValue.
        /// </summary>
        public static int Int(XElement element, string name, int defaultValue)
        {
            int value;
            return int.TryParse(OoxmlPackage.Attr(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns null instead of a default so each caller picks its own with ??.
        /// NumberStyles.Float accepts "0.75" and "7.5E-1", but "0,75" reads as null.
        /// </summary>
        public static double? Double(XElement element, string name)
        {
            double value;
            return double.TryParse(OoxmlPackage.Attr(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }
    }
}
