/*
 * Maps the many spellings of a comparison operator to one of eight short codes. It matches exact
 * symbols first, then falls back to the letters of the text with any xl prefix dropped. IsKnown
 * lets callers test whether a spelling reaches one of those codes.
 */
using System.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Brings the spellings of a comparison operator (symbols, Excel's names, xl constants)
    /// to one short form: gt, lt, ge, le, eq, ne, between or notbetween.
    /// </summary>
    internal static class ComparisonOperators
    {
        /// <summary>
        /// Returns null for null or blank input. Symbols are matched before letters because
        /// stripping non-letters would turn every symbol, such as "&gt;=", into an empty string.
        /// </summary>
        public static string Normalize(string op)
        {
            if (string.IsNullOrWhiteSpace(op))
            {
                return null;
            }
            var trimmed = op.Trim();
            switch (trimmed)
            {
                case ">":
                    return "gt";
                case "<":
                    return "lt";
                case ">=":
                    return "ge";
                case "<=":
                    return "le";
                case "==":
                case "=":
                    return "eq";
                case "<>":
                case "!=":
                    return "ne";
            }

            // Keeps only the letters and lowercases them, so spaces, underscores and case do not
            // matter. For example, "xlGreaterEqual" becomes "xlgreaterequal", then "greaterequal"
            // once the prefix is dropped, and maps to ge.
            var letters = new string(trimmed.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (letters.StartsWith("xl"))
            {
                letters = letters.Substring(2);
            }
            switch (letters)
            {
                case "greater":
                case "greaterthan":
                    return "gt";
                case "less":
                case "lessthan":
                    return "lt";
                case "greaterequal":
                case "greaterthanorequal":
                case "greaterthanorequalto":
                case "greaterorequal":
                    return "ge";
                case "lessorequal":
                case "lessequal":
                case "lessthanorequal":
                case "lessthanorequalto":
                    return "le";
                case "equalto":
                case "equal":
                case "equals":
                    return "eq";
                case "notequal":
                case "notequalto":
                    return "ne";
                case "between":
                    return "between";
                case "notbetween":
                    return "notbetween";
                // An unrecognised spelling comes back as its lowercased letters rather than null,
                // so it compares unequal to every short code.
                default:
                    return letters;
            }
        }

        /// <summary>
        /// True only when Normalize yields one of the eight short codes; null and unrecognised
        /// spellings give false.
        /// </summary>
        public static bool IsKnown(string op)
        {
            var normalized = Normalize(op);
            return normalized == "gt" || normalized == "lt" || normalized == "ge" || normalized == "le" ||
                   normalized == "eq" || normalized == "ne" || normalized == "between" || normalized == "notbetween";
        }
    }
}
