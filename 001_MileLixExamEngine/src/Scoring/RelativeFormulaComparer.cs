using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MileLix.ExamEngine.Scoring
{
    /// <summary>
    /// Compares two formulas up to one consistent shift of their relative
    /// references, as when a formula is filled across a range; absolute
    /// references must stay put.
    /// </summary>
    public static class RelativeFormulaComparer
    {
        /// <summary>
        /// Whether <paramref name="actual"/> is the relative image of
        /// <paramref name="expected"/>, and by how much.
        /// </summary>
        /// <remarks>
        /// Computed in one sweep so the offset is the one the formula was
        /// filled by, and so a formula whose one relative reference agrees is
        /// not excused by another reference that has moved.
        /// </remarks>
        public static bool TryMatch(string actual, string expected, out int? rowOffset, out int? colOffset)
        {
            rowOffset = colOffset = null;
            // A null formula on either side never matches, rather than throwing.
            if (actual == null || expected == null) return false;

            var mine = Skeleton(actual, out var myRefs);
            var need = Skeleton(expected, out var needRefs);
            // Only the layout is compared here: every reference has been replaced by one marker,
            // so "=A1+B1" and "=A2+B2" give the same skeleton.
            if (!string.Equals(mine, need, StringComparison.Ordinal)) return false;
            if (myRefs.Count != needRefs.Count) return false;

            for (int i = 0; i < myRefs.Count; i++)
            {
                var a = myRefs[i];
                var b = needRefs[i];

                // The mask must not hide a difference in which part is fixed.
                if (a.ColAbs != b.ColAbs || a.RowAbs != b.RowAbs) return false;

                if (a.ColAbs)
                {
                    if (a.Col != b.Col) return false;
                }
                else
                {
                    // Column and row offsets are fixed by the first relative reference; example:
                    // expected "A1+B1" against actual "B3+C3" gives colOffset 1 and rowOffset 2
                    // for both references.
                    int delta = a.Col - b.Col;
                    if (colOffset.HasValue && colOffset.Value != delta) return false;
                    colOffset = delta;
                }

                if (a.RowAbs)
                {
                    if (a.Row != b.Row) return false;
                }
                else
                {
                    int delta = a.Row - b.Row;
                    if (rowOffset.HasValue && rowOffset.Value != delta) return false;
                    rowOffset = delta;
                }
            }
            // An offset stays null when no reference has a relative part along it; a null offset
            // means any shift is allowed along that axis.
            return true;
        }

        // Body tokens that look like cell references: <$>col<$>row. The
        // lookarounds keep it off identifiers ("SHEET1", "LOG10") and off
        // function calls ("IF(", "ATAN2(").
        private static readonly Regex RefRegex = new Regex(
            @"(?<![A-Z0-9_.])(\$?)([A-Z]{1,3})(\$?)([0-9]{1,7})(?![A-Z0-9_(!])",
            RegexOptions.Compiled);

        /// <summary>
        /// The formula with literals and qualified names isolated from the
        /// code and uppercased; bare references collected in order.
        /// </summary>
        private static string Skeleton(string formula, out List<CellRef> refs)
        {
            refs = new List<CellRef>();
            var body = formula.Trim();
            if (body.StartsWith("=")) body = body.Substring(1);

            var sb = new StringBuilder();
            foreach (var seg in Segments(body))
            {
                switch (seg.Key)
                {
                    case SegmentKind.StringLiteral:
                        // Kept verbatim: its case matters and it holds no reference.
                        sb.Append(seg.Value);
                        break;

                    case SegmentKind.QuotedName:
                    case SegmentKind.Bracketed:
                        // Compared case-insensitively and not scanned for references.
                        sb.Append(seg.Value.ToUpperInvariant());
                        break;

                    default:
                        // Upper-casing makes references and function names compare
                        // case-insensitively. Turning ';' into ',' lets formulas written with
                        // either argument separator compare equal.
                        var code = seg.Value.ToUpperInvariant().Replace(';', ',');
                        code = Regex.Replace(code, @"\s+", string.Empty);
                        var localRefs = refs;
                        code = RefRegex.Replace(code, m =>
                        {
                            localRefs.Add(new CellRef
                            {
                                ColAbs = m.Groups[1].Value == "$",
                                Col = ColumnNumber(m.Groups[2].Value),
                                RowAbs = m.Groups[3].Value == "$",
                                Row = int.Parse(m.Groups[4].Value),
                            });
                            // The control character stands for a reference in the skeleton; it
                            // cannot occur in typed formula text.
                            return "\u0001";
                        });
                        sb.Append(code);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every bare or sheet-qualified cell reference in the formula, in
        /// order, with both ends of a range.
        /// </summary>
        public static List<FormulaReference> References(string formula)
        {
            var result = new List<FormulaReference>();
            if (string.IsNullOrEmpty(formula)) return result;

            var body = formula.Trim();
            if (body.StartsWith("=")) body = body.Substring(1);

            // Quoted names and [x] brackets are stashed under placeholders so the
            // qualifier match can see "'TAX RATE'!C2" as one token. Their content
            // holds the reader's spaces ("Sheet 1"), which would otherwise collapse
            // into nothing under the whitespace strip and split the pair apart.
            var quoted = new List<string>();
            var brackets = new List<string>();

            var code = new StringBuilder();
            foreach (var seg in Segments(body))
            {
                switch (seg.Key)
                {
                    case SegmentKind.StringLiteral:
                        // "C1" inside a string is text, not a reference.
                        code.Append("\"\"");
                        break;
                    case SegmentKind.QuotedName:
                        // The placeholder keeps its quotes, so the regex's quoted-name branch
                        // still matches it as a qualifier.
                        code.Append("'Q").Append(quoted.Count).Append('\'');
                        quoted.Add(Unquote(seg.Value));
                        break;
                    case SegmentKind.Bracketed:
                        // Recorded raw and restored when it is part of a qualifier.
                        code.Append("__B").Append(brackets.Count).Append("__");
                        brackets.Add(seg.Value);
                        break;
                    default:
                        code.Append(Regex.Replace(seg.Value, @"\s+", string.Empty));
                        break;
                }
            }

            foreach (Match m in QualifiedRefRegex.Matches(code.ToString()))
            {
                string sheet = null;
                if (m.Groups["sheet"].Success)
                {
                    string qualifier = m.Groups["sheet"].Value.Substring(0, m.Groups["sheet"].Value.Length - 1);
                    // "'Q3'" gives index 3 from its middle characters; any other qualifier is a
                    // bare name, with bracket placeholders put back.
                    if (qualifier.StartsWith("'") && int.TryParse(qualifier.Substring(2, qualifier.Length - 3), out int qi) && qi < quoted.Count)
                        sheet = quoted[qi];
                    else
                        sheet = BracketPlaceholder.Replace(qualifier, b => brackets[int.Parse(b.Groups[1].Value)]);

                    // An external path keeps only its bracketed file name and sheet.
                    sheet = DropFolder(sheet);
                }

                result.Add(Reference(m, 1, sheet));
                // Group 6 holds the second end of a range, such as "A1:B2", which is reported as
                // its own reference with the same sheet.
                if (m.Groups[5].Success && m.Groups[6].Success && m.Groups[6].Length > 0)
                    result.Add(Reference(m, 5, sheet));
            }
            return result;
        }

        private static FormulaReference Reference(Match m, int first, string sheet)
        {
            return new FormulaReference
            {
                ColumnAbsolute = m.Groups[first].Value == "$",
                Column = ColumnNumber(m.Groups[first + 1].Value.ToUpperInvariant()),
                RowAbsolute = m.Groups[first + 2].Value == "$",
                Row = int.Parse(m.Groups[first + 3].Value),
                Qualified = sheet != null,
                Sheet = sheet?.ToUpperInvariant(),
                SheetDisplay = sheet,
            };
        }

        private static string Unquote(string quotedName)
        {
            var inner = quotedName;
            if (inner.Length >= 2 && inner[0] == '\'' && inner[inner.Length - 1] == '\'')
                inner = inner.Substring(1, inner.Length - 2);
            return inner.Replace("''", "'");
        }

        private static string DropFolder(string sheet)
        {
            int open = sheet.LastIndexOf('[');
            // The path before the last '[' is dropped, keeping "[Book.xlsx]Sheet1"; a '[' at index
            // 0 already has no path.
            if (open > 0 && sheet.IndexOf(']', open) > open)
                return sheet.Substring(open);
            return sheet;
        }

        private enum SegmentKind { Code, StringLiteral, QuotedName, Bracketed }

        /// <summary>
        /// Splits a formula into code, string literals, quoted names and
        /// bracketed parts, each tagged with its kind. A doubled quote inside
        /// a literal or a name is an escape, not a close.
        /// </summary>
        private static List<KeyValuePair<SegmentKind, string>> Segments(string body)
        {
            var result = new List<KeyValuePair<SegmentKind, string>>();
            var code = new StringBuilder();

            int i = 0;
            while (i < body.Length)
            {
                char c = body[i];
                if (c == '"' || c == '\'')
                {
                    int end = i + 1;
                    while (end < body.Length)
                    {
                        if (body[end] == c)
                        {
                            // A doubled quote is an escaped quote, not a close.
                            if (end + 1 >= body.Length || body[end + 1] != c) break;
                            end += 2;
                            continue;
                        }
                        end++;
                    }
                    // An unclosed literal or name runs to the end of the formula.
                    int stop = Math.Min(end + 1, body.Length);
                    Flush(code, result);
                    result.Add(new KeyValuePair<SegmentKind, string>(c == '"' ? SegmentKind.StringLiteral : SegmentKind.QuotedName, body.Substring(i, stop - i)));
                    i = stop;
                    continue;
                }

                if (c == '[')
                {
                    int depth = 0;
                    int end = i;
                    for (; end < body.Length; end++)
                    {
                        if (body[end] == '[') depth++;
                        else if (body[end] == ']' && --depth == 0) { end++; break; }
                    }
                    // Nested brackets stay together as one segment.
                    Flush(code, result);
                    result.Add(new KeyValuePair<SegmentKind, string>(SegmentKind.Bracketed, body.Substring(i, end - i)));
                    i = end;
                    continue;
                }

                code.Append(c);
                i++;
            }
            Flush(code, result);
            return result;
        }

        private static void Flush(StringBuilder code, List<KeyValuePair<SegmentKind, string>> segments)
        {
            if (code.Length == 0) return;
            segments.Add(new KeyValuePair<SegmentKind, string>(SegmentKind.Code, code.ToString()));
            code.Clear();
        }

        private struct CellRef
        {
            public bool ColAbs;
            public int Col;
            public bool RowAbs;
            public int Row;
        }

        /// <summary>
        /// A cell as a formula names it, for callers that need to read it.
        /// </summary>
        public struct FormulaReference
        {
            public bool ColumnAbsolute;
            public int Column;
            public bool RowAbsolute;
            public int Row;
            public bool Qualified;
            public string Sheet; // uppercased, for comparison
            public string SheetDisplay; // as the reader wrote it, for naming in an issue
        }

        // Matched against the code extracted from a formula: quoted names and
        // [x] brackets have already been stashed behind placeholders, and
        // whitespace has been removed.
        private static readonly Regex QualifiedRefRegex = new Regex(
            @"(?<sheet>(?:'(?:[^']|'')+'|[A-Z_][A-Z0-9_.]*)!)?(?<![A-Z0-9_.])(\$?)([A-Z]{1,3})(\$?)([0-9]{1,7})(?![A-Z0-9_(!])(?::(\$?)([A-Z]{1,3})(\$?)([0-9]{1,7})(?![A-Z0-9_(]))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex BracketPlaceholder = new Regex(@"__B(\d+)__", RegexOptions.Compiled);

        private static int ColumnNumber(string letters)
        {
            int n = 0;
            // Column letters are read as base 26 with no zero digit: "A"=1, "Z"=26, "AA"=27,
            // "XFD"=16384.
            foreach (var ch in letters)
                n = n * 26 + (ch - 'A' + 1);
            return n;
        }
    }
}
