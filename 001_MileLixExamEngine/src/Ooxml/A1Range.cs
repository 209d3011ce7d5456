using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// One A1 area reference (Sheet1!A1:B5 or Sheet1!$A:$A or Sheet1!3:3) parsed into
    /// 1-based bounds.
    /// </summary>
    public sealed class A1Range
    {
        // Excel's grid limits.
        public const int MaxColumn = 16384; // XFD
        public const int MaxRow = 1048576;

        /// <summary>Sheet part of a qualified reference, already unquoted - null when unqualified.</summary>
        public string Sheet { get; private set; }
        /// <summary>1-based; 0 = no column constraint (whole-row reference such as 3:3).</summary>
        public int FirstColumn { get; private set; }
        public int LastColumn { get; private set; }
        /// <summary>1-based; 0 = no row constraint (whole-column reference such as A:A).</summary>
        public int FirstRow { get; private set; }
        public int LastRow { get; private set; }

        public bool IsWholeColumns { get { return FirstRow == 0 && FirstColumn > 0; } }
        public bool IsWholeRows { get { return FirstColumn == 0 && FirstRow > 0; } }
        public bool IsSingleCell { get { return FirstRow > 0 && FirstColumn > 0 && FirstRow == LastRow && FirstColumn == LastColumn; } }

        // Normalised bounds on the full grid: unspecified axes are filled before comparison.
        public int Column1 { get { return FirstColumn > 0 ? FirstColumn : 1; } }
        public int Column2 { get { return LastColumn > 0 ? LastColumn : MaxColumn; } }
        public int Row1 { get { return FirstRow > 0 ? FirstRow : 1; } }
        public int Row2 { get { return LastRow > 0 ? LastRow : MaxRow; } }

        /// <summary>
        /// Parses one area, optionally sheet-qualified and $-absolute, into A1Range. Throws
        /// nothing: returns null on anything unparseable (garbled reference, out-of-grid
        /// coordinate). Reversed bounds are swapped.
        /// </summary>
        public static A1Range Parse(string reference)
        {
            if (String.IsNullOrWhiteSpace(reference))
            {
                return null;
            }
            string text = reference.Trim();
            string sheet = null;
            // An exclamation mark may also occur inside a quoted sheet name, so split on the
            // last one; the reference part never contains one.
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = UnquoteSheet(text.Substring(0, bang));
                text = text.Substring(bang + 1);
            }
            // Dollar signs and case are dropped, so $a$1 and A1 parse the same. Sheet case is
            // kept.
            text = text.Replace("$", String.Empty).Trim().ToUpperInvariant();
            if (text.Length == 0)
            {
                return null;
            }
            string[] parts = text.Split(':');
            if (parts.Length > 2)
            {
                return null;
            }
            string first = parts[0];
            string last = parts.Length == 2 ? parts[1] : parts[0];
            int row;
            int column;
            int endRow;
            int endColumn;
            // "A:C" is whole columns and "3:5" is whole rows. A lone "A" or "3" has one part and
            // fails TryCell, so it returns null.
            if (IsLetters(first) && IsLetters(last) && parts.Length == 2)
            {
                column = ColumnNumber(first);
                endColumn = ColumnNumber(last);
                // ColumnNumber returns 0 past XFD, which is why the lower bound check also catches
                // overflow.
                if (column < 1 || endColumn < 1 || column > MaxColumn || endColumn > MaxColumn)
                {
                    return null;
                }
                return new A1Range { Sheet = sheet, FirstColumn = Math.Min(column, endColumn), LastColumn = Math.Max(column, endColumn) };
            }
            if (IsDigits(first) && IsDigits(last) && parts.Length == 2)
            {
                // NumberStyles.None rejects signs and spaces. TryParse fails on values above
                // Int32, so "99999999999:1" returns null.
                if (!Int32.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out row) ||
                    !Int32.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out endRow) ||
                    row < 1 || endRow < 1 || row > MaxRow || endRow > MaxRow)
                {
                    return null;
                }
                return new A1Range { Sheet = sheet, FirstRow = Math.Min(row, endRow), LastRow = Math.Max(row, endRow) };
            }
            return TryCell(first, out row, out column) && TryCell(last, out endRow, out endColumn)
                ? new A1Range { Sheet = sheet, FirstColumn = Math.Min(column, endColumn), LastColumn = Math.Max(column, endColumn), FirstRow = Math.Min(row, endRow), LastRow = Math.Max(row, endRow) }
                : null;
        }

        /// <summary>
        /// One answer setting's whole RefersTo (areas joined by commas and/or spaces).
        /// Returns null if any area fails to parse - a zero-area result is null.
        /// </summary>
        public static List<A1Range> ParseList(string references)
        {
            if (String.IsNullOrWhiteSpace(references))
            {
                return null;
            }
            var areas = new List<A1Range>();
            // Spaces also split areas, so "A1 B2" is two areas. A reference can never contain an
            // unquoted space.
            foreach (string part in SplitAreas(references))
            {
                A1Range parsed = Parse(part);
                if (parsed == null)
                {
                    return null;
                }
                areas.Add(parsed);
            }
            // SplitAreas can yield no parts, for example for ",,". That case returns null rather
            // than an empty list.
            return areas.Count > 0 ? areas : null;
        }

        /// <summary>
        /// The area parts of a RefersTo, split on commas and spaces but never inside a quoted
        /// sheet name.
        /// </summary>
        public static List<string> SplitAreas(string references)
        {
            var parts = new List<string>();
            if (references == null)
            {
                return parts;
            }
            var buffer = new StringBuilder();
            bool quoted = false;
            foreach (char ch in references)
            {
                // The quote flips before the separator check, so a separator inside 'My Sheet'
                // stays in the buffer. A doubled '' flips twice and stays quoted.
                if (ch == '\'')
                {
                    quoted = !quoted;
                }
                if (!quoted && (ch == ',' || ch == ' '))
                {
                    if (buffer.Length > 0)
                    {
                        parts.Add(buffer.ToString());
                    }
                    buffer.Clear();
                    continue;
                }
                buffer.Append(ch);
            }
            if (buffer.Length > 0)
            {
                parts.Add(buffer.ToString());
            }
            return parts;
        }

        /// <summary>Whether this area covers the cell (1-based row and column).</summary>
        public bool Contains(int row, int column)
        {
            return row >= Row1 && row <= Row2 && column >= Column1 && column <= Column2;
        }

        /// <summary>Whether this area overlaps the other area's bounds.</summary>
        public bool Overlaps(A1Range other)
        {
            if (other == null)
            {
                return false;
            }
            // This uses the normalised bounds, so whole-column A:A overlaps every area that
            // touches column A.
            return Row1 <= other.Row2 && other.Row1 <= Row2 && Column1 <= other.Column2 && other.Column1 <= Column2;
        }

        /// <summary>Whether both narrowed areas are exactly the same bounds.</summary>
        public bool SameArea(A1Range other)
        {
            // Sheet is ignored, so Sheet1!A1 and Sheet2!A1 compare equal.
            return other != null && Row1 == other.Row1 && Row2 == other.Row2 && Column1 == other.Column1 && Column2 == other.Column2;
        }

        /// <summary>
        /// A1 address of the area, without the sheet: "B5", "A5:C7", "A:A", "3:7" - whole-column
        /// and whole-row areas are returned as a range of whole columns/rows.
        /// </summary>
        public string Address
        {
            get
            {
                if (IsWholeColumns)
                {
                    return ColumnName(FirstColumn) + ":" + ColumnName(LastColumn);
                }
                if (IsWholeRows)
                {
                    return FirstRow.ToString(CultureInfo.InvariantCulture) + ":" + LastRow.ToString(CultureInfo.InvariantCulture);
                }
                // Only a full rectangle reaches here. A parsed range has either both or neither
                // bound of each axis set.
                string start = ColumnName(FirstColumn) + FirstRow.ToString(CultureInfo.InvariantCulture);
                if (IsSingleCell)
                {
                    return start;
                }
                return start + ":" + ColumnName(LastColumn) + LastRow.ToString(CultureInfo.InvariantCulture);
            }
        }

        public override string ToString()
        {
            return Sheet != null ? Sheet + "!" + Address : Address;
        }

        /// <summary>
        /// A fixed string for one whole RefersTo: each area's bounds alone, with the sheet name
        /// and absolute markers dropped, sorted, areas joined by commas. Returns null when the
        /// reference cannot be parsed at all.
        /// </summary>
        public static string Canonical(string references)
        {
            List<A1Range> areas = ParseList(references);
            if (areas == null)
            {
                return null;
            }
            // Sorting is ordinal on the address text, so "A10" sorts before "A2". It is a stable
            // key, not a grid order.
            return String.Join(",", areas.Select(a => a.Address).OrderBy(a => a, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Whether two references cover exactly the same cells: first as the same areas in any
        /// order, then as the same set of cells over non-overlapping areas. Returns null when
        /// either side cannot be parsed.
        /// </summary>
        public static bool? SameCells(string first, string second)
        {
            List<A1Range> a = ParseList(first);
            List<A1Range> b = ParseList(second);
            if (a == null || b == null)
            {
                return null;
            }
            // The fast path needs an exact one-to-one pairing of areas. If it fails, the cell
            // count check below still runs.
            if (a.Count == b.Count)
            {
                // Order-insensitive: same count plus same bounds.
                var remaining = new List<A1Range>(b);
                foreach (A1Range area in a)
                {
                    int idx = remaining.FindIndex(x => x.SameArea(area));
                    if (idx < 0)
                    {
                        break;
                    }
                    remaining.RemoveAt(idx);
                }
                if (remaining.Count == 0)
                {
                    return true;
                }
            }
            // The counting check only holds without overlap. Overlapping areas would count shared
            // cells twice, so they are reported as different even when they cover the same cells.
            if (!Disjoint(a) || !Disjoint(b))
            {
                return false;
            }
            // Equal totals plus a full intersection prove equality. For example, A1:B2 against
            // A1:A2,B1:B2 gives 4 = 4, and the shared cells are 2 + 2 = 4.
            long expectedTotal = a.Sum(x => x.CellCount);
            if (expectedTotal != b.Sum(x => x.CellCount))
            {
                return false;
            }
            long shared = 0;
            foreach (A1Range left in a)
            {
                foreach (A1Range right in b)
                {
                    shared += left.SharedCells(right);
                }
            }
            return shared == expectedTotal;
        }

        /// <summary>Number of grid cells in the area's normalised bounds (whole-column counts against MaxRow).</summary>
        public long CellCount { get { return (long)(Row2 - Row1 + 1) * (Column2 - Column1 + 1); } }

        private long SharedCells(A1Range other)
        {
            // A negative or zero extent means the areas miss each other on that axis.
            long rows = Math.Min(Row2, other.Row2) - Math.Max(Row1, other.Row1) + 1;
            long columns = Math.Min(Column2, other.Column2) - Math.Max(Column1, other.Column1) + 1;
            return rows <= 0 || columns <= 0 ? 0 : rows * columns;
        }

        private static bool Disjoint(List<A1Range> areas)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                for (int j = i + 1; j < areas.Count; j++)
                {
                    if (areas[i].Overlaps(areas[j]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One A1 cell reference ($-absolute allowed) to 1-based (row, column).
        /// Returns false instead of throwing when the text is not a cell.
        /// </summary>
        public static bool TryCell(string cell, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (String.IsNullOrWhiteSpace(cell))
            {
                return false;
            }
            string text = cell.Replace("$", String.Empty).Trim().ToUpperInvariant();
            int letters = 0;
            while (letters < text.Length && text[letters] >= 'A' && text[letters] <= 'Z')
            {
                letters++;
            }
            // The letter count must be 1–3 and at least one digit must follow. "A" alone and
            // "ABCD1" both fail.
            if (letters == 0 || letters > 3 || letters >= text.Length)
            {
                return false;
            }
            column = ColumnNumber(text.Substring(0, letters));
            if (!IsDigits(text.Substring(letters)))
            {
                return false;
            }
            if (!Int32.TryParse(text.Substring(letters), NumberStyles.None, CultureInfo.InvariantCulture, out row))
            {
                return false;
            }
            return row >= 1 && row <= MaxRow && column >= 1 && column <= MaxColumn;
        }

        /// <summary>Column letters to a 1-based column number (A=1 ... XFD=16384), 0 on invalid input.</summary>
        public static int ColumnNumber(string letters)
        {
            if (String.IsNullOrEmpty(letters))
            {
                return 0;
            }
            int number = 0;
            string text = letters.ToUpperInvariant();
            foreach (char ch in text)
            {
                if (ch < 'A' || ch > 'Z')
                {
                    return 0;
                }
                // This is bijective base 26. "AA" gives 1×26+1 = 27, and "XFD" gives
                // (24×26+6)×26+4 = 16384.
                number = number * 26 + (ch - 'A' + 1);
                if (number > MaxColumn)
                {
                    return 0;
                }
            }
            return number;
        }

        /// <summary>Column number to Excel letters (1=A, 27=AA ...).</summary>
        public static string ColumnName(int column)
        {
            var sb = new StringBuilder();
            while (column > 0)
            {
                // Subtracting 1 is needed because there is no zero digit. 27 gives remainder 0, so
                // "A", then (26)/26 = 1 gives "A", so the result is "AA". A value of 0 or below
                // gives "".
                int remainder = (column - 1) % 26;
                sb.Insert(0, (char)('A' + remainder));
                column = (column - 1) / 26;
            }
            return sb.ToString();
        }

        /// <summary>A1 address of a 1-based row and column (B5-style, not absolute).</summary>
        public static string CellName(int row, int column)
        {
            return ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        public static string UnquoteSheet(string sheet)
        {
            if (sheet == null)
            {
                return null;
            }
            string s = sheet.Trim();
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
            {
                // Inside quotes, a doubled apostrophe stands for one apostrophe. An unquoted name
                // is only trimmed.
                s = s.Substring(1, s.Length - 2).Replace("''", "'");
            }
            return s;
        }

        private static bool IsLetters(string s)
        {
            return s.Length > 0 && s.Length <= 3 && s.All(ch => ch >= 'A' && ch <= 'Z');
        }

        private static bool IsDigits(string s)
        {
            return s.Length > 0 && s.All(ch => ch >= '0' && ch <= '9');
        }
    }
}
