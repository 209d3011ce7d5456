using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Validators
{
    // The grouping vocabulary shared by the pivot validators.
    internal static class PivotGrouping
    {
        // Canonical names for date grouping levels, in canonical order.
        public static readonly string[] DateLevels = { "years", "quarters", "months", "days", "hours", "minutes", "seconds" };

        // A field named after a date level of another field, such as "Months (Order Date)".
        private static readonly Regex DateGroupFieldName = new Regex(
            @"^\s*(?:seconds|minutes|hours|days|months|quarters|years)\s*\((?<field>.+)\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Everyday spellings -> the canonical names above, or "range" for number ranges.
        // Letters only: "2 months" is "months". Returns null for an unknown level.
        public static string NormalizeLevel(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
            {
                return null;
            }

            // Non-letters are stripped before matching, so "Months", "month(s)" and "2 months" all
            // map to months; digits in a level name never count.
            string key = new string(level.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            switch (key)
            {
                case "year": case "years": case "yr": case "yrs":
                    return "years";
                case "quarter": case "quarters": case "qtr": case "qtrs":
                    return "quarters";
                case "month": case "months":
                    return "months";
                case "day": case "days":
                    return "days";
                case "hour": case "hours": case "hr": case "hrs":
                    return "hours";
                case "minute": case "minutes": case "min": case "mins":
                    return "minutes";
                case "second": case "seconds": case "sec": case "secs":
                    return "seconds";
                // Number ranges share this vocabulary so one lookup can tell date levels from
                // range grouping.
                case "range": case "numeric": case "number": case "numbers":
                    return "range";
                default:
                    return null;
            }
        }

        // The source field a grouping is built on: a database field of that name wins, then any field of that name.
        public static PivotCacheFieldInfo FindSourceField(PivotTableDefinitionInfo pivot, string fieldName)
        {
            if (pivot?.Fields == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            string want = fieldName.Trim();
            // A database field outranks a grouping field of the same name, so a level field that
            // happens to share the name is not taken as the source.
            return pivot.Fields.FirstOrDefault(f => f.IsDatabaseField && NameEquals(f.Name, want))
                ?? pivot.Fields.FirstOrDefault(f => NameEquals(f.Name, want));
        }

        // The cache fields that group `source` (its Days, Quarters, ... or Range levels).
        public static List<PivotCacheFieldInfo> LevelFields(PivotTableDefinitionInfo pivot, PivotCacheFieldInfo source)
        {
            if (pivot?.Fields == null || source == null)
            {
                return new List<PivotCacheFieldInfo>();
            }

            // Level fields are those whose GroupBase points at the source's Index; fields with a
            // base but no GroupBy are not grouping levels.
            return pivot.Fields
                .Where(f => f.GroupBase == source.Index && !string.IsNullOrEmpty(f.GroupBy))
                .ToList();
        }

        // Normalized levels, without duplicates: date levels in canonical order, then the others.
        public static List<string> Levels(IEnumerable<PivotCacheFieldInfo> levelFields)
        {
            // An unrecognized level is kept under its own name.
            var found = new HashSet<string>(levelFields.Select(f => NormalizeLevel(f.GroupBy) ?? f.GroupBy.Trim().ToLowerInvariant()));

            var ordered = DateLevels.Where(found.Contains).ToList();
            // Levels that are not date levels, such as "range", follow the date levels in ordinal
            // order so the text is stable.
            ordered.AddRange(found.Where(l => !DateLevels.Contains(l)).OrderBy(l => l, StringComparer.Ordinal));

            return ordered;
        }

        public static string Describe(IList<string> levels)
        {
            if (levels == null || levels.Count == 0)
            {
                return "(none)";
            }

            var names = levels.Select(l => l == "range" ? "number ranges" : Capitalize(l)).ToList();
            if (names.Count == 1)
            {
                return names[0];
            }

            // Joins as "Years, Months and Days".
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        // The base field of a date-level group name, or null.
        public static string DateGroupBaseName(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            Match match = DateGroupFieldName.Match(fieldName);
            return match.Success ? match.Groups["field"].Value.Trim() : null;
        }

        // Prefer the caption over the raw field name.
        public static string DisplayName(PivotCacheFieldInfo field)
        {
            if (field == null)
            {
                return "(unknown field)";
            }
            return string.IsNullOrWhiteSpace(field.Caption) ? field.Name : field.Caption;
        }

        public static string DescribeAxis(string axis)
        {
            switch (axis)
            {
                case "axisRow": return "Rows (Axis)";
                case "axisCol": return "Columns (Legend)";
                case "axisPage": return "Filters";
                case "axisValues": return "Values";
                default: return "no area";
            }
        }

        // PivotTables to compare against the expectation: with no name, all of them;
        // with a name, those of that name.
        public static List<PivotTableDefinitionInfo> Select(
            List<PivotTableDefinitionInfo> pivots,
            string worksheet,
            string pivotTableName,
            Func<string[]> worksheetNames,
            out string problem)
        {
            problem = null;

            if (pivots.Count == 0)
            {
                string[] sheets = null;
                // The sheet list only sharpens the message; a failure there falls back to the
                // plain "No PivotTable" wording.
                try { sheets = worksheetNames != null ? worksheetNames() : null; } catch { sheets = null; }

                // The worksheet is reported missing only when a non-empty sheet list lacks it; an
                // empty or unreadable list gives the plain message.
                problem = sheets != null && sheets.Length > 0 && !sheets.Any(s => string.Equals(s?.Trim(), worksheet?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ? "Worksheet '" + worksheet + "' not found (sheets: " + string.Join(", ", sheets) + ")."
                    : "No PivotTable on '" + worksheet + "'.";
                return null;
            }

            if (string.IsNullOrWhiteSpace(pivotTableName))
            {
                return pivots;
            }

            // Several PivotTables may share a trimmed, case-insensitive name; all of them become
            // candidates.
            List<PivotTableDefinitionInfo> named = pivots.Where(p => NameEquals(p.Name, pivotTableName.Trim())).ToList();
            if (named.Count == 0)
            {
                problem = "PivotTable '" + pivotTableName + "' not found on '" + worksheet + "' (PivotTables: " +
                    string.Join(", ", pivots.Select(p => "'" + p.Name + "'")) + ").";
                return null;
            }

            return named;
        }

        public static bool NameEquals(string a, string b)
        {
            // Null never equals anything, not even null.
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static string Number(double? value)
        {
            // Invariant culture and up to ten decimals without trailing zeros: 2.5 prints "2.5",
            // 10 prints "10", whatever the grading machine's locale.
            return value.HasValue
                ? value.Value.ToString("0.##########", CultureInfo.InvariantCulture)
                : "(none)";
        }

        private static string Capitalize(string s)
        {
            return string.IsNullOrEmpty(s)
                ? s
                : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
