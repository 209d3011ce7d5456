using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Reads the text of a series part (<c>Values</c>, <c>XValues</c>, <c>BubbleSizes</c>) of an
    /// <c>xl/charts/chart&lt;n&gt;.xml</c> — a single reference such as <c>Overview!$F$2:$F$9</c>
    /// or <c>Overview!$A$2:$A$9</c>, or the union <c>(Overview!$F$2:$F$9,Overview!$H$2:$H$9)</c>,
    /// or a literal numeric array <c>{1,2,3}</c> that never references a sheet.
    /// </summary>
    internal sealed class SeriesReference
    {
        private SeriesReference(List<Part> parts)
        {
            Parts = parts;
        }

        /// <summary>The component references, in the order they appear: one part, or two or more for a union.</summary>
        public List<Part> Parts { get; private set; }

        /// <summary>
        /// Parses a series-part formula, or reports why it could not be — <paramref name="problem"/>
        /// is <c>"empty"</c>, <c>"a literal array"</c> (a data formula that pastes numbers rather
        /// than referencing them) or <c>"not a cell range"</c> (a named range, a structured table
        /// reference, or some expression that cannot be read from a plain XML string).
        /// </summary>
        public static SeriesReference Parse(string text, out string problem)
        {
            problem = null;
            // A missing formula is treated like an empty one, so it is reported as "empty" rather
            // than throwing.
            string value = (text ?? string.Empty).Trim();
            if (value.StartsWith("=", StringComparison.Ordinal))
            {
                // A leading "=" is allowed, so "=Overview!$F$2:$F$9" and "Overview!$F$2:$F$9"
                // parse alike.
                value = value.Substring(1).Trim();
            }
            if (value.Length == 0)
            {
                problem = "empty";
                return null;
            }
            // A literal array is reported separately so messages can say the numbers were pasted
            // in rather than referenced.
            if (value[0] == '{')
            {
                problem = "a literal array";
                return null;
            }
            // Only one pair of outer brackets is stripped; the union's parts are then split on
            // commas outside quotes.
            if (value.Length >= 2 && value[0] == '(' && value[value.Length - 1] == ')')
            {
                value = value.Substring(1, value.Length - 2).Trim();
            }

            List<Part> parts = new List<Part>();
            foreach (string piece in SplitUnion(value))
            {
                Part part = ParsePart(piece);
                if (part == null)
                {
                    problem = "not a cell range";
                    return null;
                }
                parts.Add(part);
            }
            // SplitUnion always yields at least one piece, so this guards only against a future
            // change; an empty piece already fails in ParsePart.
            if (parts.Count == 0)
            {
                problem = "not a cell range";
                return null;
            }
            return new SeriesReference(parts);
        }

        /// <summary>
        /// Whether every part of this reference names the same cell area — and, where the expected
        /// part names one, the same worksheet — as the expected reference, in the same order.
        /// </summary>
        public bool Matches(SeriesReference expected)
        {
            if (expected == null || expected.Parts.Count != Parts.Count)
            {
                return false;
            }
            for (int i = 0; i < Parts.Count; i++)
            {
                Part actual = Parts[i];
                Part want = expected.Parts[i];
                if (!actual.Area.SameArea(want.Area))
                {
                    return false;
                }
                // An expected part with no sheet accepts any sheet; sheet names compare
                // case-insensitively, as Excel treats them.
                if (want.Sheet != null && !String.Equals(actual.Sheet, want.Sheet, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A canonical text form, for reporting (<c>Overview!$F$2:$F$9</c>, union in brackets).</summary>
        public override string ToString()
        {
            // Sheets are quoted only when needed, e.g. My Sheet becomes 'My Sheet'!$A$1, while
            // Overview stays bare.
            string body = String.Join(",", Parts.Select(p => (p.Sheet != null ? QuoteSheet(p.Sheet) + "!" : string.Empty) + p.Area.Address));
            return Parts.Count > 1 ? "(" + body + ")" : body;
        }

        /// <summary>A short description of an unparseable formula, for reporting.</summary>
        public static string Show(string text)
        {
            if (text == null)
            {
                return "(unreadable)";
            }
            string problem;
            SeriesReference parsed = Parse(text, out problem);
            if (parsed != null)
            {
                return parsed.ToString();
            }
            // Literal arrays are shown as they stand; anything else unparseable is shown in quotes
            // so blanks stay visible.
            return problem == "a literal array" ? "the literal array " + text.Trim() : "'" + text.Trim() + "'";
        }

        /// <summary>
        /// Commas inside a quoted sheet name, such as 'A,B'!A1, do not split the union; a doubled
        /// quote toggles twice and leaves the state unchanged.
        /// </summary>
        private static IEnumerable<string> SplitUnion(string s)
        {
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in s)
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                if (c == ',' && !quoted)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            yield return current.ToString();
        }

        private static Part ParsePart(string piece)
        {
            string text = (piece ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            int bang = -1;
            bool quoted = false;
            // The last unquoted "!" wins, so a "!" inside a quoted sheet name is part of the name.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (text[i] == '!' && !quoted)
                {
                    bang = i;
                }
            }
            string sheet = null;
            string address = text;
            if (bang >= 0)
            {
                sheet = NormalizeSheet(text.Substring(0, bang));
                if (String.IsNullOrEmpty(sheet))
                {
                    // "!A1" with nothing before the bang, or only blanks or '', is not a
                    // reference.
                    return null;
                }
                address = text.Substring(bang + 1);
            }
            // Absolute markers and spaces are dropped so $F$2:$F$9 and F2:F9 compare as the same
            // area.
            string cleaned = new string(address.Where(ch => ch != '$' && !Char.IsWhiteSpace(ch)).ToArray());
            // A second "!" after the sheet means the piece is not a plain range, e.g. a stray
            // quote left the bang unquoted.
            if (cleaned.Length == 0 || cleaned.IndexOf('!') >= 0)
            {
                return null;
            }
            A1Range area = A1Range.Parse(cleaned);
            return area == null ? null : new Part { Sheet = sheet, Area = area };
        }

        private static string NormalizeSheet(string raw)
        {
            string name = raw.Trim();
            if (name.Length >= 2 && name[0] == '\'' && name[name.Length - 1] == '\'')
            {
                // Inside quotes a sheet apostrophe is written twice: 'Bob''s'!A1 names the sheet
                // Bob's.
                name = name.Substring(1, name.Length - 2).Replace("''", "'");
            }
            // Runs of whitespace collapse to one space, so names differing only in spacing compare
            // equal.
            return String.Join(" ", name.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string QuoteSheet(string sheet)
        {
            // A name is left bare only if it starts with a letter or underscore and holds letters,
            // digits, underscores or dots.
            bool plain = sheet.Length > 0 && (Char.IsLetter(sheet[0]) || sheet[0] == '_')
                && sheet.All(ch => Char.IsLetterOrDigit(ch) || ch == '_' || ch == '.');
            return plain ? sheet : "'" + sheet.Replace("'", "''") + "'";
        }

        internal sealed class Part
        {
            public string Sheet;
            public A1Range Area;
        }
    }
}
