/*
 * Looks for a workbook slicer that fits the rule's field and/or name, then narrows the matches by
 * linked pivot table and by position when those are expected. The field comes from
 * expected.slicerField or expected.field, falling back to the target's slicer name, and at least
 * one of field and name must be set. Each filter that leaves no match ends the check with a
 * failure describing what was found, and a wrong position alone can earn partial credit. From what
 * remains, one slicer is chosen for the pass message, and any exception is reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class SlicerExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.SlicerExistsRule;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string field = FirstAdditionalString(rule.Expected, new[] { "slicerField", "field" }) ?? rule.Target?.SlicerName;
            string name = GetAdditionalString(rule.Expected, "slicerName", null);
            string expectedPivot = GetAdditionalString(rule.Expected, "linkedPivotTable", null);
            string expectedPosition = GetAdditionalString(rule.Expected, "position", null);

            if (string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(name))
            {
                return Misconfigured(rule, "no slicer field or name specified (set expected.slicerField or expected.slicerName).",
                    "Expected a slicer field or slicer name.");
            }

            string wanted = "Expected a slicer"
                + (string.IsNullOrWhiteSpace(field) ? string.Empty : " for field '" + field + "'")
                + (string.IsNullOrWhiteSpace(name) ? string.Empty : " named '" + name + "'") + ".";

            try
            {
                // A null list means the slicers could not be read, which is reported differently
                // from a workbook that simply has none.
                List<SlicerInfo> slicers = excel.GetAllSlicers();
                if (slicers == null)
                {
                    return CouldNotRead(rule, "the workbook's slicers", wanted);
                }
                if (slicers.Count == 0)
                {
                    return Fail(rule, "The workbook has no slicers.", wanted);
                }

                // An unset field or name imposes no condition, so with only a name given, every
                // slicer matching that name qualifies.
                List<SlicerInfo> matches = slicers.Where(s => (string.IsNullOrWhiteSpace(field) || MatchesField(s, field))
                                                           && (string.IsNullOrWhiteSpace(name) || MatchesName(s, name))).ToList();
                if (matches.Count == 0)
                {
                    string present = string.Join(", ", slicers.Select(s => "'" + (s.Caption ?? s.SlicerName) + "' (field '" + s.SourceField + "', cache '" + s.CacheName + "')"));
                    return Fail(rule, "No matching slicer found. Slicers present: " + present + ".", wanted);
                }

                if (!string.IsNullOrWhiteSpace(expectedPivot))
                {
                    // Both names are trimmed and compared case-insensitively. On failure, only the
                    // first match's link is reported, even when several slicers matched.
                    List<SlicerInfo> linked = matches.Where(s => string.Equals(s.LinkedPivotTable?.Trim(), expectedPivot.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (linked.Count == 0)
                    {
                        return Fail(rule, "Slicer found but linked to '" + (matches[0].LinkedPivotTable ?? "(none)") + "'.",
                            "Expected the slicer to be linked to '" + expectedPivot + "'.");
                    }
                    matches = linked;
                }

                if (!string.IsNullOrWhiteSpace(expectedPosition))
                {
                    // Dollar signs are removed from both sides, so "$H$2" and "H2" are equal, and
                    // letter case is ignored.
                    List<SlicerInfo> positioned = matches.Where(s => string.Equals((s.Position ?? string.Empty).Replace("$", string.Empty), expectedPosition.Replace("$", string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (positioned.Count == 0)
                    {
                        // Half the points are given only when partial credit is allowed and the
                        // rule is worth at least 2. Otherwise a wrong position is a plain failure.
                        if (rule.AllowPartialCredit && rule.Points >= 2)
                        {
                            return Partial(rule, rule.Points / 2, "Slicer exists but is at '" + matches[0].Position + "'.",
                                "Expected the slicer at '" + expectedPosition + "'.");
                        }
                        return Fail(rule, "Slicer exists but is at '" + matches[0].Position + "'.",
                            "Expected the slicer at '" + expectedPosition + "'.");
                    }
                    matches = positioned;
                }

                // Prefer a match on the expected worksheet, and failing that a match on the expected table.
                string wantSheet = rule.Target?.Worksheet;
                string wantTable = rule.Target?.TableName;
                // OrderByDescending is a stable sort, so among equally ranked slicers the earliest
                // in the workbook's list wins. The second key compares SourceField with the
                // target's TableName.
                SlicerInfo best = matches.OrderByDescending(s => Same(s.Worksheet, wantSheet) ? 1 : 0)
                                         .ThenByDescending(s => Same(s.SourceField, wantTable) ? 1 : 0)
                                         .First();
                return Pass(rule, "Slicer '" + (best.Caption ?? best.SlicerName) + "' (field '" + best.SourceField + "') exists"
                    + (best.Worksheet != null ? " on '" + best.Worksheet + "'" : string.Empty)
                    + (best.LinkedPivotTable != null ? ", linked to '" + best.LinkedPivotTable + "'" : string.Empty) + ".");
            }
            catch (Exception ex)
            {
                // Any exception while reading or filtering becomes a failure carrying its message,
                // instead of propagating to the caller.
                return Fail(rule, "Error checking slicers: " + ex.Message, wanted);
            }
        }

        private static bool MatchesField(SlicerInfo s, string field)
        {
            string trimmed = field.Trim();
            // A field also matches through a cache name built from it: "Sales Region" matches a
            // cache named "Slicer_Sales_Region".
            return Same(s.SourceField, trimmed) || Same(s.Caption, trimmed) || Same(s.CacheName, "Slicer_" + trimmed.Replace(' ', '_')) || Same(s.SlicerName, trimmed);
        }

        private static bool MatchesName(SlicerInfo s, string name)
        {
            return Same(s.SlicerName, name) || Same(s.Caption, name) || Same(s.CacheName, name) || Same(s.Name, name);
        }

        private static bool Same(string a, string b)
        {
            // Null on either side never matches, and surrounding spaces and letter case are
            // ignored.
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
