using System;
using System.Text;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Parser for OOXML header/footer format strings (the &L...&C...&R... control
    /// codes stored by &lt;headerFooter&gt;). Fields are written back as placeholders:
    /// &P is the page number, &N the page count, &D the date; literal ampersands
    /// are doubled.
    /// </summary>
    public sealed class HeaderFooterText
    {
        public string Left { get; private set; } = string.Empty;
        public string Center { get; private set; } = string.Empty;
        public string Right { get; private set; } = string.Empty;

        public bool IsEmpty
        {
            get { return Left.Length == 0 && Center.Length == 0 && Right.Length == 0; }
        }

        public static HeaderFooterText Parse(string raw)
        {
            // An empty or null string yields all three sections empty, so IsEmpty is true.
            var result = new HeaderFooterText();
            if (string.IsNullOrEmpty(raw)) return result;

            var left = new StringBuilder();
            var center = new StringBuilder();
            var right = new StringBuilder();
            var current = center; // text before any section code goes to center
            var i = 0;
            while (i < raw.Length)
            {
                var ch = raw[i];
                // A lone trailing ampersand has no code after it and is kept as plain text.
                if (ch != '&' || i + 1 >= raw.Length)
                {
                    current.Append(ch);
                    i++;
                    continue;
                }
                var code = raw[i + 1];
                // Codes match either case, so "&l" switches to the left section just like "&L".
                switch (char.ToUpperInvariant(code))
                {
                    case 'L':
                        // Section codes only redirect output; switching back to a section appends
                        // to what it already holds, so "&Lx&Cy&Lz" gives left "xz".
                        current = left;
                        i += 2;
                        continue;
                    case 'C':
                        current = center;
                        i += 2;
                        continue;
                    case 'R':
                        current = right;
                        i += 2;
                        continue;
                    case 'P':
                        current.Append("&[Page]");
                        i += 2;
                        continue;
                    case 'N':
                        current.Append("&[Pages]");
                        i += 2;
                        continue;
                    case 'D':
                        current.Append("&[Date]");
                        i += 2;
                        continue;
                    case 'T':
                        current.Append("&[Time]");
                        i += 2;
                        continue;
                    case 'Z':
                        current.Append("&[Path]");
                        i += 2;
                        continue;
                    case 'F':
                        current.Append("&[File]");
                        i += 2;
                        continue;
                    case 'A':
                        current.Append("&[Tab]");
                        i += 2;
                        continue;
                    case 'G':
                        current.Append("&[Picture]");
                        i += 2;
                        continue;
                    case 'B':
                    case 'E':
                    case 'H':
                    case 'I':
                    case 'O':
                    case 'S':
                    case 'U':
                    case 'X':
                    case 'Y':
                        i += 2; // styling toggle or size marker - no text form
                        continue;
                    case 'K':
                        // Skips "&K" plus six colour characters (eight in all), clamped so a short
                        // tail near the end of the string never moves i past raw.Length.
                        i += Math.Min(8, raw.Length - i); // font color: &K followed by RGBHex
                        continue;
                }
                // Other codes: && is a literal ampersand, quoted font names and
                // font sizes are skipped, anything else keeps the ampersand.
                if (code == '&')
                {
                    current.Append('&');
                    i += 2;
                }
                else if (code == '"')
                {
                    // Font names are written as &"name". Searching from i + 2 skips the opening
                    // quote, and an unclosed quote drops the rest of the string.
                    var close = raw.IndexOf('"', i + 2);
                    i = close < 0 ? raw.Length : close + 1;
                }
                else if (char.IsDigit(code))
                {
                    // Steps past only the ampersand; the loop then consumes the whole digit run,
                    // so "&12Title" leaves just "Title".
                    i++; // font size follows the code
                    while (i < raw.Length && char.IsDigit(raw[i])) i++;
                }
                else
                {
                    // Unknown codes keep the ampersand, but only i++ runs, so the following
                    // character goes through the normal path on the next pass.
                    current.Append('&');
                    i++;
                }
            }

            result.Left = left.ToString();
            result.Center = center.ToString();
            result.Right = right.ToString();
            return result;
        }

        /// <summary>
        /// Normalizes a written header/footer section for comparison: whitespace
        /// runs collapse to single spaces and ends are trimmed.
        /// </summary>
        public static string NormalizeSection(string text)
        {
            return CollapseWhitespace(text);
        }

        public static string CollapseWhitespace(string s)
        {
            // Null and empty both become an empty string, so callers can compare results without
            // null checks.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Only space, tab, CR and LF count as separators here; other Unicode whitespace such
            // as a non-breaking space stays in the text.
            return string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Human-readable one-line description of the three sections.</summary>
        public string Describe()
        {
            // Describe collapses whitespace for display, but IsEmpty checks the raw lengths, so
            // whitespace-only sections still print as quoted blanks.
            if (IsEmpty) return "(empty)";
            return "left '" + CollapseWhitespace(Left) + "', center '" + CollapseWhitespace(Center)
                + "', right '" + CollapseWhitespace(Right) + "'";
        }
    }
}
