// A plain stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): workbooks,
// worksheets, ranges and defined names. Opening a workbook reads its sheet names, its cells' values
// and formulas and its defined names from the .xlsx/.xlsm file, which stands for the user's work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        internal Workbook(Application app, string fullName, bool readOnly)
        {
            Application = app;
            FullName = fullName;
            ReadOnly = readOnly;
            Load();
        }

        public Application Application { get; }
        public string FullName { get; }
        public string Name => System.IO.Path.GetFileName(FullName);
        public string Path => System.IO.Path.GetDirectoryName(FullName);
        public bool ReadOnly { get; }
        /// <summary>Always true: the workbook is its file, so it has no unsaved changes.</summary>
        public bool Saved { get; set; } = true;
        /// <summary>
        /// Chosen from the extension alone: any name not ending in .xlsm reports 51
        /// (xlOpenXMLWorkbook), while Excel reports the format the file was opened in, such as 56
        /// for an .xls.
        /// </summary>
        public int FileFormat => (int)(Name.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
            ? XlFileFormat.xlOpenXMLWorkbookMacroEnabled : XlFileFormat.xlOpenXMLWorkbook);
        public Sheets Sheets { get; private set; }
        public Names Names { get; private set; }
        public Worksheet ActiveSheet { get; internal set; }

        public void Activate() => Application.Activate(this);

        /// <summary>Keeps the file as it is and reads it again, so the workbook is what the file holds.</summary>
        public void Save()
        {
            if (ReadOnly) throw Application.Error("'" + Name + "' is read-only. To save a copy, use another name.");
            Load();
        }

        public void SaveCopyAs(string Filename) => File.Copy(FullName, Filename, true);

        public void Close(object SaveChanges = null)
        {
            if (SaveChanges is bool save && save) Save();
            Application.Closed(this);
        }

        private void Load()
        {
            using (var zip = new ZipArchive(File.OpenRead(FullName), ZipArchiveMode.Read))
            {
                var book = Part(zip, "xl/workbook.xml").Root;
                var targets = Part(zip, "xl/_rels/workbook.xml.rels").Root.Elements(PackageRel + "Relationship")
                    .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
                var strings = zip.GetEntry("xl/sharedStrings.xml") == null ? new List<string>()
                    : Part(zip, "xl/sharedStrings.xml").Root.Elements(Main + "si").Select(Text).ToList();

                Sheets = new Sheets();
                foreach (var s in book.Element(Main + "sheets").Elements(Main + "sheet"))
                {
                    var sheet = new Worksheet(this, (string)s.Attribute("name"));
                    var target = targets[(string)s.Attribute(Rel + "id")];
                    var part = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                    if (zip.GetEntry(part) != null) sheet.Load(Part(zip, part).Root, strings);
                    Sheets.Items.Add(sheet);
                }
                var activeTab = (int?)book.Element(Main + "bookViews")?.Element(Main + "workbookView")?.Attribute("activeTab") ?? 0;
                ActiveSheet = Sheets.Items.ElementAtOrDefault(activeTab) ?? Sheets.Items.FirstOrDefault();

                // A sheet-level name is called Sheet!Name, as Excel calls it.
                Names = new Names();
                foreach (var d in book.Element(Main + "definedNames")?.Elements(Main + "definedName") ?? Enumerable.Empty<XElement>())
                {
                    var name = ((string)d.Attribute("name")).Replace("_xlnm.", string.Empty);
                    var local = Sheets.Items.ElementAtOrDefault((int?)d.Attribute("localSheetId") ?? -1);
                    if (local != null) name = Worksheet.Quoted(local.Name) + "!" + name;
                    Names.Items.Add(new DefinedName { Name = name, RefersTo = "=" + d.Value });
                }
            }
        }

        private static XDocument Part(ZipArchive zip, string name)
        {
            using (var stream = zip.GetEntry(name).Open()) return XDocument.Load(stream);
        }

        /// <summary>The text of a shared or inline string, without its phonetic runs.</summary>
        internal static string Text(XElement si)
        {
            return string.Concat(si.Descendants(Main + "t").Where(t => t.Parent.Name != Main + "rPh").Select(t => t.Value));
        }

        internal static XName M(string name) => Main + name;
    }

    public class Worksheet
    {
        // A relative cell reference in a formula (not a function name such as LOG10).
        private static readonly Regex CellRef = new Regex(@"(?<![A-Za-z_\d\$\.])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![\d\(A-Za-z_])");
        internal readonly Dictionary<(int Row, int Column), Cell> Cells = new Dictionary<(int, int), Cell>();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public Workbook Parent { get; }
        public string Name { get; }
        public int Index => Parent.Sheets.Items.IndexOf(this) + 1;
        public dynamic Range => new ParameterizedProperty(args => new Range(this,
            Convert.ToString(args.ElementAtOrDefault(0)), args.Length > 1 ? Convert.ToString(args[1]) : null));

        public void Activate() => Parent.ActiveSheet = this;

        internal void Load(XElement sheet, List<string> strings)
        {
            var shared = new Dictionary<string, (string Formula, int Row, int Column)>();
            foreach (var c in sheet.Element(Workbook.M("sheetData"))?.Elements(Workbook.M("row")).Elements(Workbook.M("c")) ?? Enumerable.Empty<XElement>())
            {
                var at = Parse((string)c.Attribute("r"));
                var v = (string)c.Element(Workbook.M("v"));
                var f = c.Element(Workbook.M("f"));
                object value;
                // No calculation runs here: Value2 is the cached v element of the file, so a
                // formula cell saved without a cached result reads as null, where Excel would
                // compute it.
                switch ((string)c.Attribute("t"))
                {
                    case "s": value = strings[int.Parse(v, CultureInfo.InvariantCulture)]; break;
                    case "b": value = v == "1"; break;
                    case "inlineStr": value = Workbook.Text(c.Element(Workbook.M("is"))); break;
                    // An error cell keeps its text here, whereas Excel's Value2 gives an Int32
                    // error code.
                    case "str": case "e": value = v; break;
                    default: value = v == null ? null : (object)double.Parse(v, CultureInfo.InvariantCulture); break;
                }
                string formula = f?.Value;
                if ((string)f?.Attribute("t") == "shared")
                {
                    var si = (string)f.Attribute("si");
                    if (!string.IsNullOrEmpty(formula)) shared[si] = (formula, at.Row, at.Column);
                    else if (shared.TryGetValue(si, out var first)) formula = Shift(first.Formula, at.Row - first.Row, at.Column - first.Column);
                }
                if (value != null || !string.IsNullOrEmpty(formula))
                    Cells[at] = new Cell { Value = value, Formula = string.IsNullOrEmpty(formula) ? null : "=" + formula };
            }
        }

        /// <summary>Moves the relative references of a shared formula from its first cell to another.</summary>
        private static string Shift(string formula, int rows, int columns)
        {
            return CellRef.Replace(formula, m => m.Groups[1].Value
                + (m.Groups[1].Value == "$" ? m.Groups[2].Value : Letters(Number(m.Groups[2].Value) + columns))
                + m.Groups[3].Value
                + (m.Groups[3].Value == "$" ? m.Groups[4].Value : (int.Parse(m.Groups[4].Value) + rows).ToString(CultureInfo.InvariantCulture)));
        }

        internal static (int Row, int Column) Parse(string a1)
        {
            var m = Regex.Match(a1 ?? string.Empty, @"^\$?([A-Za-z]{1,3})\$?(\d+)$");
            if (!m.Success) throw Application.Error("Not a cell reference: '" + a1 + "'.");
            return (int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), Number(m.Groups[1].Value));
        }

        private static int Number(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        internal static string Letters(int column)
        {
            var s = string.Empty;
            for (; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s;
            return s;
        }

        internal static string Quoted(string sheet) =>
            Regex.IsMatch(sheet, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? sheet : "'" + sheet.Replace("'", "''") + "'";
    }

    internal class Cell
    {
        public object Value;
        public string Formula;
    }

    public class Range
    {
        private readonly (int Row, int Column) _first, _last;

        /// <summary>
        /// Only A1 references and A1:B2 spans are accepted; a defined name, a whole column such as
        /// A:A or a comma union, which Excel takes, throws here.
        /// </summary>
        internal Range(Worksheet sheet, string cell1, string cell2)
        {
            Worksheet = sheet;
            var corners = (cell2 == null ? cell1 : cell1 + ":" + cell2).Split(':');
            if (corners.Length > 2) throw Application.Error("Not a range: '" + cell1 + "'.");
            var a = Worksheet.Parse(corners[0]);
            var b = Worksheet.Parse(corners[corners.Length - 1]);
            _first = (Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column));
            _last = (Math.Max(a.Row, b.Row), Math.Max(a.Column, b.Column));
        }

        public Worksheet Worksheet { get; }
        public Worksheet Parent => Worksheet;
        public int Row => _first.Row;
        public int Column => _first.Column;
        public int Count => (_last.Row - _first.Row + 1) * (_last.Column - _first.Column + 1);

        /// <summary>A value for one cell; for several, a 1-based [row, column] array, as Excel gives.</summary>
        public object Value2 => Read(c => c?.Value);
        public object Formula => Read(c => c == null ? string.Empty : c.Formula ?? Constant(c.Value));
        /// <summary>
        /// Same text as Formula here; Excel's Formula2 reads the formula with dynamic-array
        /// evaluation and can differ from Formula.
        /// </summary>
        public object Formula2 => Formula;
        public dynamic Address => new ParameterizedProperty(args => AddressOf(args.Length < 1 || Convert.ToBoolean(args[0]),
            args.Length < 2 || Convert.ToBoolean(args[1])));

        private object Read(Func<Cell, object> read)
        {
            Cell cell;
            if (Count == 1) return read(Worksheet.Cells.TryGetValue(_first, out cell) ? cell : null);
            int rows = _last.Row - _first.Row + 1, columns = _last.Column - _first.Column + 1;
            var grid = (object[,])Array.CreateInstance(typeof(object), new[] { rows, columns }, new[] { 1, 1 });
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= columns; c++)
                    grid[r, c] = read(Worksheet.Cells.TryGetValue((_first.Row + r - 1, _first.Column + c - 1), out cell) ? cell : null);
            return grid;
        }

        private static string Constant(object value)
        {
            return value is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private string AddressOf(bool rowAbsolute, bool columnAbsolute)
        {
            Func<(int Row, int Column), string> one = at =>
                (columnAbsolute ? "$" : "") + Worksheet.Letters(at.Column) + (rowAbsolute ? "$" : "") + at.Row;
            return Count == 1 ? one(_first) : one(_first) + ":" + one(_last);
        }
    }

    public class DefinedName
    {
        public string Name { get; set; }
        public string RefersTo { get; set; }
    }
}
