using System;
using System.Collections.Generic;
using System.Text;

namespace MileLix.ExamEngine.Scoring
{
    /// <summary>
    /// Semantic comparison of Excel number format codes.
    ///
    /// Formats are often written multiple ways yet display identically
    /// (<c>0.0</c> vs <c>[$-415]0.0</c>), and two formats can differ in text
    /// while one suffices — a metric over "#0.0" is satisfied by "0.0". The
    /// checker therefore reduces every format to a <see cref="Signature"/> and
    /// compares signatures.
    ///
    /// <para>The signature deliberately ignores <i>layout</i> tokens —
    /// <c>_</c> spacing and whitespace around literals. Those shape how a
    /// number sits in the cell, not what the number is.</para>
    ///
    /// <para>Sections (positive;negative;zero;text) are compared positionally:
    /// a one-section format covers all non-text cases, matching Excel.</para>
    /// </summary>
    public static class NumberFormatComparer
    {
        /// <summary>
        /// Whether <paramref name="actual"/> satisfies the <paramref name="expected"/> format.
        /// </summary>
        /// <param name="allowAccountingForCurrency">
        /// An Accounting format satisfies an expected Currency format.
        /// </param>
        public static bool Matches(string actual, string expected, bool allowAccountingForCurrency, out string reason)
        {
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(expected))
            {
                reason = "no expected format";
                return false;
            }

            // An unreadable format is a failure to observe, not evidence the
            // requirement is met.
            if (string.IsNullOrEmpty(actual))
            {
                reason = "format could not be read";
                return false;
            }

            // Trimmed exact equality is a fast path; everything after it compares by meaning, so
            // two texts that differ can still match.
            var act = actual.Trim();
            var exp = expected.Trim();
            if (string.Equals(act, exp, StringComparison.OrdinalIgnoreCase))
                return true;

            // The split must run before analysis because a ';' inside quotes or brackets is
            // literal text and does not end a section.
            var actSections = SplitSections(act);
            var expSections = SplitSections(exp);

            // Only the expected sections are walked, so extra sections in the actual format never
            // cause a failure; a one-section expectation is met by any format whose first section
            // matches.
            for (int i = 0; i < expSections.Count; i++)
            {
                // Each missing section fails, even where Excel would reuse the first section for
                // it.
                if (i >= actSections.Count)
                {
                    reason = $"expected format has a {SectionName(i)} section that the actual format lacks";
                    return false;
                }

                var mine = Analyze(actSections[i]);
                var need = Analyze(expSections[i]);
                if (!SectionMatches(mine, need, allowAccountingForCurrency, out var why))
                {
                    reason = $"{SectionName(i)} section: {why} (actual {mine}; expected {need})";
                    return false;
                }
            }

            return true;
        }

        private static string SectionName(int i)
        {
            switch (i)
            {
                case 0: return "positive";
                case 1: return "negative";
                case 2: return "zero";
                // Any index from 3 up is named "text", since a format has at most four sections.
                default: return "text";
            }
        }

        private static bool SectionMatches(Signature actual, Signature expected, bool allowAccounting, out string why)
        {
            why = string.Empty;

            // Accounting may stand in for Currency only one way; an expected Accounting format is
            // never met by a Currency one.
            if (actual.Category != expected.Category &&
                !(allowAccounting && expected.Category == "Currency" && actual.Category == "Accounting"))
            {
                why = $"category {actual.Category} vs {expected.Category}";
                return false;
            }

            // Colour and condition are checked only when the expected section sets one, so an
            // extra colour or condition in the actual format is accepted.
            if (expected.Color != null &&
                !string.Equals(actual.Color, expected.Color, StringComparison.OrdinalIgnoreCase))
            {
                why = $"color {actual.Color ?? "(none)"} vs {expected.Color}";
                return false;
            }

            if (expected.Condition != null &&
                !string.Equals(actual.Condition, expected.Condition, StringComparison.OrdinalIgnoreCase))
            {
                why = $"condition {actual.Condition ?? "(none)"} vs {expected.Condition}";
                return false;
            }

            // General and Text formats carry no numeric structure to compare.
            if (expected.Category == "General" || expected.Category == "Text")
                return true;

            // Date/time patterns are ordered, so they compare as whole strings.
            if (expected.Category == "Date" || expected.Category == "Time" || expected.Category == "DateTime")
            {
                if (!string.Equals(actual.DateTimePattern, expected.DateTimePattern, StringComparison.OrdinalIgnoreCase))
                {
                    why = $"date/time pattern '{actual.DateTimePattern}' vs '{expected.DateTimePattern}'";
                    return false;
                }
                return true;
            }

            // Decimals, scaling and padding are compared exactly, but the thousands separator is
            // checked one way: an extra separator in the actual format is allowed.
            if (actual.Decimals != expected.Decimals)
            {
                why = $"decimal places {actual.Decimals} vs {expected.Decimals}";
                return false;
            }
            if (actual.OptionalDecimals != expected.OptionalDecimals)
            {
                why = $"optional decimal places {actual.OptionalDecimals} vs {expected.OptionalDecimals}";
                return false;
            }
            if (actual.DenominatorDigits != expected.DenominatorDigits)
            {
                why = $"denominator digits {actual.DenominatorDigits} vs {expected.DenominatorDigits}";
                return false;
            }
            if (actual.Scaling != expected.Scaling)
            {
                why = $"thousands scaling {actual.Scaling} vs {expected.Scaling}";
                return false;
            }
            if (expected.Thousands && !actual.Thousands)
            {
                why = "missing thousands separator";
                return false;
            }
            // 0-padding to N integer digits counts only beyond a single digit:
            // up to one, "0" and "#" display a value alike.
            if ((expected.MinIntegerZeros > 1 ? actual.MinIntegerZeros != expected.MinIntegerZeros : actual.MinIntegerZeros > 1))
            {
                why = $"zero padding {actual.MinIntegerZeros} vs {expected.MinIntegerZeros}";
                return false;
            }
            // The symbol comparison is ordinal because symbols are glyphs, not words; a currency
            // symbol only in the actual format is accepted.
            if (expected.CurrencySymbol != null &&
                !string.Equals(actual.CurrencySymbol, expected.CurrencySymbol, StringComparison.Ordinal))
            {
                why = $"currency symbol '{actual.CurrencySymbol ?? "(none)"}' vs '{expected.CurrencySymbol}'";
                return false;
            }
            // Literal text around the number changes what the cell reads.
            if (!string.Equals(actual.Prefix, expected.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                why = $"literal prefix '{actual.Prefix}' vs '{expected.Prefix}'";
                return false;
            }
            if (!string.Equals(actual.Suffix, expected.Suffix, StringComparison.OrdinalIgnoreCase))
            {
                why = $"literal suffix '{actual.Suffix}' vs '{expected.Suffix}'";
                return false;
            }

            return true;
        }

        // === tokenizing ===

        private const string CurrencyChars = "$€£¥₩₹₽₺₪";

        private static readonly string[] ColorNames =
            { "black", "blue", "cyan", "green", "magenta", "red", "white", "yellow" };

        /// <summary>A number format code split at unquoted, unbracketed ';'.</summary>
        public static List<string> SplitSections(string format)
        {
            var sections = new List<string>();
            var current = new StringBuilder();
            bool inString = false;
            bool inBracket = false;

            // The quote, escape and bracket rules mirror the ones in Analyze, so that both see the
            // same boundaries between sections.
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (inString)
                {
                    current.Append(c);
                    if (c == '"') inString = false;
                    continue;
                }
                // An escaped character is copied in its pair, so "\;" stays in the section and
                // "\"" does not open a string.
                if (c == '\\' && i + 1 < format.Length)
                {
                    current.Append(c).Append(format[i + 1]);
                    i++;
                    continue;
                }
                if (c == '"')
                {
                    inString = true;
                    current.Append(c);
                    continue;
                }
                // Brackets do not nest in format codes, so a single flag is enough.
                if (c == '[') inBracket = true;
                if (c == ']') inBracket = false;

                if (c == ';' && !inBracket)
                {
                    sections.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last section is always added, even when empty, so a trailing ';' produces an
            // empty section and an empty format produces one empty section.
            sections.Add(current.ToString());
            return sections;
        }

        public sealed class Signature
        {
            public string Category;
            public int Decimals;
            public int OptionalDecimals;     // decimal places written as '#' or '?'
            public int DenominatorDigits;    // digit placeholders after a fraction '/'
            public bool Thousands;
            public int Scaling;              // count of trailing ","
            public int MinIntegerZeros;      // 0-padding to this many integer digits
            public string CurrencySymbol;    // resolved from $, [$...], [$€-x]
            public string Color;             // lowercased [color], e.g. "red"
            public string Condition;         // e.g. "<0"
            public string DateTimePattern;   // lowercased y/m/d/h/s pattern
            public bool Percent;
            public string Prefix = string.Empty; // literal before the number, whitespace removed
            public string Suffix = string.Empty; // literal after the number, whitespace removed

            public override string ToString()
            {
                if (Category == "Date" || Category == "Time" || Category == "DateTime")
                    return $"{Category}({DateTimePattern})";
                if (Category == "General" || Category == "Text")
                    return Category;
                var sb = new StringBuilder(Category);
                sb.Append(", ").Append(Decimals).Append(" dp");
                if (Thousands) sb.Append(", thousands sep");
                if (Scaling > 0) sb.Append(", scaled x1000^").Append(Scaling);
                if (MinIntegerZeros > 1) sb.Append(", ").Append(MinIntegerZeros).Append("-digit padding");
                if (CurrencySymbol != null) sb.Append(", symbol '").Append(CurrencySymbol).Append("'");
                if (Prefix.Length > 0) sb.Append(", prefix '").Append(Prefix).Append("'");
                if (Suffix.Length > 0) sb.Append(", suffix '").Append(Suffix).Append("'");
                if (Color != null) sb.Append(", color ").Append(Color);
                return sb.ToString();
            }
        }

        public static Signature Analyze(string section)
        {
            var sig = new Signature();
            // A null section is treated as empty and classifies as Text, since no token is seen.
            var body = section ?? string.Empty;

            // Literal prose outside the number body is part of what the format
            // says the cell contains: "0.0 ""kg""" displays "12.5 kg". It is
            // compared case-insensitively.
            var prefix = new StringBuilder();
            var suffix = new StringBuilder();
            // Date/time tokens, in order, for the pattern comparison.
            var dateTime = new StringBuilder();
            // Whether an unquoted digit/date token has been seen yet — the split
            // between leading and trailing literals.
            bool sawBody = false;

            bool hasDigit = false;
            bool past = false;       // past the decimal point
            bool exponent = false;
            bool fraction = false;
            bool general = false;
            bool at = false;
            // Date/time component flags. Month (m) can be a minute in time
            // formats, and "General" must never be mistaken for the m codes.
            bool hasDate = false, hasTime = false, m = false;

            bool hasFill = false;  // whether a * fill is present
            int i = 0;

            while (i < body.Length)
            {
                char c = body[i];

                if (c == '"')
                {
                    // An unclosed quote runs to the end of the section and does not throw.
                    int end = body.IndexOf('"', i + 1);
                    if (end < 0) end = body.Length;
                    AppendLiteral(body.Substring(i + 1, Math.Max(0, end - i - 1)), sawBody, prefix, suffix, dateTime, sig);
                    i = end + 1;
                    continue;
                }
                if (c == '\\')
                {
                    if (i + 1 < body.Length) AppendLiteral(body[i + 1].ToString(), sawBody, prefix, suffix, dateTime, sig);
                    i += 2;
                    continue;
                }
                // "_x" adds padding the width of x, and "*x" repeats x to fill the cell; both skip
                // the character after them. A fill is taken as the mark of an Accounting format.
                if (c == '_') { i += 2; continue; }
                if (c == '*') { hasFill = true; i += 2; continue; }

                if (c == '[')
                {
                    int end = body.IndexOf(']', i + 1);
                    if (end < 0) end = body.Length;
                    var content = body.Substring(i + 1, Math.Max(0, end - i - 1));
                    HandleBracket(content, sawBody, prefix, suffix, dateTime, sig, ref hasTime);
                    i = end + 1;
                    continue;
                }

                // A bare currency glyph sets the symbol wherever it appears and is never stored as
                // prefix or suffix text.
                if (CurrencyChars.IndexOf(c) >= 0)
                {
                    sig.CurrencySymbol = c.ToString();
                    i++;
                    continue;
                }

                if (c == '0' || c == '#' || c == '?')
                {
                    // Digits after a date/time component are fractional seconds.
                    if ((hasDate || hasTime) && !hasDigit)
                    {
                        dateTime.Append(c);
                        i++;
                        continue;
                    }
                    hasDigit = true;
                    sawBody = true; // digits open the numeric body; prose after is a suffix
                    // Digits after "E+" are counted as neither decimals nor integer zeros.
                    if (exponent)
                    {
                        // exponent digits are not decimal places
                        i++;
                        continue;
                    }
                    if (fraction) sig.DenominatorDigits++;
                    if (past) { sig.Decimals++; if (c != '0') sig.OptionalDecimals++; }
                    else if (c == '0') sig.MinIntegerZeros++;
                    i++;
                    continue;
                }

                // The dot checks run in order: digits or a digit right after the dot make it a
                // decimal point; otherwise the dot is treated as prose.
                if (c == '.' && !hasDate && !hasTime)
                {
                    // Inside a date/time format "." is component structure,
                    // not a decimal point.
                    if (hasDigit || (i + 1 < body.Length && "0#?".IndexOf(body[i + 1]) >= 0))
                    {
                        past = true;
                        sawBody = true;
                        i++;
                        continue;
                    }
                }

                // Example: in "#,##0" the comma comes before '#' and is a thousands separator; in
                // "0.0,," both commas follow the number and give Scaling 2 (divide by 1000 twice).
                if (c == ',' && hasDigit && !exponent)
                {
                    // thousands separator when digits follow it before the decimal point, scaling otherwise
                    if (i + 1 < body.Length && "0#?".IndexOf(body[i + 1]) >= 0 && !past)
                    {
                        sig.Thousands = true;
                    }
                    else
                    {
                        sig.Scaling++;
                    }
                    i++;
                    continue;
                }

                if (c == '%')
                {
                    sig.Percent = true;
                    i++;
                    continue;
                }

                // "E" counts as an exponent only when followed by a sign and preceded by digits;
                // otherwise it falls through to the date letters, where 'e' means a year.
                if ((c == 'E' || c == 'e') && i + 1 < body.Length && (body[i + 1] == '+' || body[i + 1] == '-') && hasDigit)
                {
                    exponent = true;
                    i += 2;
                    continue;
                }

                if (c == '/' && hasDigit && !hasDate)
                {
                    fraction = true;
                    i++;
                    continue;
                }

                if (c == '@')
                {
                    at = true;
                    sawBody = true;
                    i++;
                    continue;
                }

                // This check must come before the date letters below, or the 'e' in "General"
                // would be read as a date token.
                if (i + 7 <= body.Length && MatchesWord(body, i, "General"))
                {
                    general = true;
                    sawBody = true;
                    i += 7;
                    continue;
                }

                // AM/PM must be matched before the letter loop, so its 'a', 'm' and 'p' are not
                // read as prose or as a month.
                if (MatchesWord(body, i, "AM/PM"))
                {
                    hasTime = true;
                    sawBody = true;
                    dateTime.Append("am/pm");
                    i += 5;
                    continue;
                }
                if (MatchesWord(body, i, "A/P"))
                {
                    hasTime = true;
                    sawBody = true;
                    dateTime.Append("a/p");
                    i += 3;
                    continue;
                }

                char lc = char.ToLowerInvariant(c);
                // A run of one letter is read as one token: "yyyy" is a single year token, while
                // "dd/mm" gives "dd", then prose "/", then "mm".
                if (lc == 'y' || lc == 'd' || lc == 'm' || lc == 'h' || lc == 's' || lc == 'e' || lc == 'g' || lc == 'b')
                {
                    int j = i;
                    while (j < body.Length && char.ToLowerInvariant(body[j]) == lc) j++;
                    string token = body.Substring(i, j - i).ToLowerInvariant();

                    if (lc == 'y' || lc == 'd' || lc == 'e' || lc == 'g' || lc == 'b') hasDate = true;
                    else if (lc == 'h' || lc == 's') hasTime = true;
                    else if (lc == 'm')
                    {
                        // "m" is a month or a minute depending on its context.
                        m = true;
                        // Only "m" or "mm" beside a time component stays ambiguous; three or more
                        // m's always mean a month.
                        if (token.Length > 2) hasDate = true; // mmm / mmmm / mmmmm is a month name
                    }

                    dateTime.Append(token);
                    sawBody = true;
                    i = j;
                    continue;
                }

                // Literal prose: punctuation, slashes-in-words, stray spaces. It
                // is a prefix or a suffix depending on whether a numeric/date
                // body token has been seen.
                AppendLiteral(c.ToString(), sawBody, prefix, suffix, dateTime, sig);
                i++;
            }

            // A lone "m" or "mm" with no hours, seconds or date parts is read as a month.
            if (!hasDate && !hasTime && m && !hasDigit) hasDate = true; // bare "m" is a month

            sig.Prefix = StripWhitespace(prefix.ToString());
            sig.Suffix = StripWhitespace(suffix.ToString());

            // The order of these checks sets the priority: General beats dates, dates beat Text,
            // and the numeric kinds are tried from the most specific (Scientific) down to plain
            // Number.
            if (general && !hasDigit) { sig.Category = "General"; }
            else if ((hasDate || hasTime) && !hasDigit) { sig.Category = hasDate && hasTime ? "DateTime" : (hasDate ? "Date" : "Time"); sig.DateTimePattern = dateTime.ToString(); }
            else if (at && !hasDigit) { sig.Category = "Text"; }
            else if (exponent) sig.Category = "Scientific";
            else if (fraction) sig.Category = "Fraction";
            else if (sig.Percent) sig.Category = "Percent";
            else if (sig.CurrencySymbol != null) sig.Category = hasFill ? "Accounting" : "Currency";
            else if (hasDigit) sig.Category = "Number";
            else sig.Category = "Text";

            return sig;
        }

        private static void HandleBracket(string content, bool sawBody, StringBuilder prefix, StringBuilder suffix, StringBuilder dateTime, Signature sig, ref bool hasTime)
        {
            var c = content.Trim();
            if (c.Length == 0) return;

            // [$-415] locale and [$€-ar-EG] locale-qualified currency
            if (c[0] == '$')
            {
                var rest = c.Substring(1);
                int dash = rest.IndexOf('-');
                var symbol = dash >= 0 ? rest.Substring(0, dash) : rest;
                // "[$-415]" sets only the locale; its empty symbol leaves any symbol seen earlier
                // in place.
                if (symbol.Length > 0) sig.CurrencySymbol = symbol;
                return;
            }

            var lower = c.ToLowerInvariant();
            foreach (var color in ColorNames)
            {
                if (lower == color) { sig.Color = lower; return; }
            }
            // Spaces are removed so "[Color 10]" and "[Color10]" compare equal.
            if (lower.StartsWith("color")) { sig.Color = lower.Replace(" ", ""); return; }
            if (c[0] == '<' || c[0] == '>' || c[0] == '=') { sig.Condition = c.Replace(" ", ""); return; }

            // [h], [m], [s] are elapsed time, a real component of a time format.
            if (lower.Trim('h').Length == 0 || lower.Trim('m').Length == 0 || lower.Trim('s').Length == 0)
            {
                hasTime = true;
                dateTime.Append('[').Append(lower).Append(']');
            }
        }

        /// <summary>Quoted and escaped literal text routes by its position.</summary>
        private static void AppendLiteral(
            string literal, bool sawBody, StringBuilder prefix, StringBuilder suffix,
            StringBuilder dateTime, Signature sig)
        {
            if (string.IsNullOrEmpty(literal)) return;

            // A currency glyph is not prose: it becomes the currency symbol.
            var trimmed = literal.Trim();
            // A quoted currency glyph, such as "€" in quotes, is taken as the symbol, so quoting
            // it does not turn it into a prefix.
            if (trimmed.Length == 1 && CurrencyChars.IndexOf(trimmed[0]) >= 0)
            {
                sig.CurrencySymbol = trimmed;
                return;
            }

            // Lowercased for the date/time comparison so "YYYY"/"yyyy" agree;
            // the number prefix/suffix keep their case.
            dateTime.Append(literal.ToLowerInvariant());
            (sawBody ? suffix : prefix).Append(literal);
        }

        private static bool MatchesWord(string s, int i, string word)
        {
            return i + word.Length <= s.Length &&
                   string.Compare(s, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>Removes spaces and tabs; keeps literal text such as "kg".</summary>
        private static string StripWhitespace(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            return sb.ToString();
        }
    }
}
