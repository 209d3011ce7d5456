using System;
using System.Globalization;
using System.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Shared string conventions for the spreadsheet validators.
    /// </summary>
    internal static class ExpectationText
    {
        /// <summary>
        /// Collapses every whitespace character (space, tab, CR, LF, non-breaking space)
        /// to a single space; null stays null.
        /// </summary>
        public static string Collapse(string s)
        {
            return s == null
                ? null
                : string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool Same(string actual, string expected)
            => string.Equals(Collapse(actual) ?? string.Empty, Collapse(expected) ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        public static bool Contains(string actual, string expected)
            => (Collapse(actual) ?? string.Empty).IndexOf(Collapse(expected) ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Lowercased, punctuation/space-stripped form.
        /// </summary>
        public static string Key(string s)
        {
            return s == null
                ? null
                : new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>'value' or (none) for report details.</summary>
        public static string Show(string s)
            => string.IsNullOrEmpty(s) ? "(none)" : $"'{Collapse(s)}'";

        public static string Number(double value)
            => value.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
