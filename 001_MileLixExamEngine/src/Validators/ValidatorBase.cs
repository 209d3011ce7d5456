/*
 * Supplies the shared grading frame for typed validators. Validate screens null inputs, calls the
 * subclass's ValidateCore, and turns any caught exception into a zero-point Fail. The result
 * builders stamp the rule id, points and UTC time, and Score turns a passed/total count into Pass,
 * Partial or Fail. The remaining helpers read the rule's expected.AdditionalProperties, which may
 * hold Json.NET tokens or plain values, and normalise them into strings, numbers, booleans and
 * lists; a missing key and a JSON null both read as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Base class for all typed validators.
    /// </summary>
    public abstract class ValidatorBase : IValidator
    {
        /// <summary>
        /// The key under which ValidatorFactory registers the validator; two validators reporting
        /// the same value replace each other there.
        /// </summary>
        public abstract ValidatorType Type { get; }

        /// <summary>
        /// Validate a single check. Must return a valid TaskResult.
        /// Must never throw — return Fail with evidence if an unexpected error occurs.
        /// </summary>
        protected abstract TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule);

        /// <summary>
        /// Public entry point. Exceptions from ValidateCore are caught and returned as a Fail for
        /// the rule instead of propagating to the caller.
        /// </summary>
        public TaskResult Validate(IExcelBridge excel, ValidatorRule rule)
        {
            try
            {
                if (excel == null)
                    return CreateSafeFailResult(rule, "Excel bridge is null.", "Expected a valid Excel bridge.");

                // With no rule there is no id or point value, so the result carries "unknown" and
                // zero possible points.
                if (rule == null)
                    return CreateSafeFailResult(null, "Validator rule is null.", "Expected a valid validator rule.");

                return ValidateCore(excel, rule);
            }
            catch (Exception ex)
            {
                // The validator's class name is recorded in the evidence so the failing check can
                // be identified from the result alone.
                return CreateSafeFailResult(
                    rule,
                    "Unhandled error in " + GetType().Name + ": " + ex.Message,
                    "Validator crashed unexpectedly.");
            }
        }

        /// <summary>
        /// Unlike Fail, this tolerates a null rule and null strings, because it runs on paths where
        /// inputs may be missing.
        /// </summary>
        private TaskResult CreateSafeFailResult(ValidatorRule rule, string evidence, string expected)
        {
            return new TaskResult
            {
                TaskId = (rule?.ValidatorId ?? "unknown"),
                Result = GradeResult.Fail,
                PointsEarned = 0,
                PointsPossible = rule?.Points ?? 0,
                Evidence = evidence ?? "Unknown error",
                ExpectedDescription = expected ?? string.Empty,
                GradedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Awards the rule's full points. The expected text is taken from the rule's description,
        /// not from the caller.
        /// </summary>
        protected TaskResult Pass(ValidatorRule rule, string evidence)
        {
            return new TaskResult
            {
                TaskId = rule.ValidatorId,
                Result = GradeResult.Pass,
                PointsEarned = rule.Points,
                PointsPossible = rule.Points,
                Evidence = evidence,
                ExpectedDescription = rule.Description ?? string.Empty,
                GradedAt = DateTime.UtcNow
            };
        }

        protected TaskResult Fail(ValidatorRule rule, string evidence, string expected)
        {
            return new TaskResult
            {
                TaskId = rule.ValidatorId,
                Result = GradeResult.Fail,
                PointsEarned = 0,
                PointsPossible = rule.Points,
                Evidence = evidence,
                ExpectedDescription = expected,
                GradedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Earned points are capped at the rule's value; Score already keeps them below it.
        /// </summary>
        protected TaskResult Partial(ValidatorRule rule, int pointsEarned, string evidence, string expected)
        {
            return new TaskResult
            {
                TaskId = rule.ValidatorId,
                Result = GradeResult.Partial,
                PointsEarned = Math.Min(pointsEarned, rule.Points),
                PointsPossible = rule.Points,
                Evidence = evidence,
                ExpectedDescription = expected,
                GradedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns defaultValue for a missing key or a JSON null; otherwise returns the
        /// culture-independent text of the value.
        /// </summary>
        protected string GetAdditionalString(ValidatorExpected expected, string key, string defaultValue = null)
        {
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null)
                return defaultValue;

            if (raw is JValue jv && jv.Type == JTokenType.Null)
                return defaultValue;

            return ValueToString(raw);
        }

        /// <summary>Raw value for <paramref name="key"/>; null when the key is missing, holds a JSON null,
        /// or the key itself is null.</summary>
        protected static object GetAdditionalRaw(ValidatorExpected expected, string key)
        {
            if (expected?.AdditionalProperties == null || key == null)
                return null;

            // A present key mapped to a C# null is treated the same as a missing key.
            if (expected.AdditionalProperties.TryGetValue(key, out object raw) && raw != null)
            {
                // Normalise a JSON null to the same answer a missing key gets.
                if (raw is JValue jv && jv.Type == JTokenType.Null)
                    return null;
                return raw;
            }

            return null;
        }

        protected static bool HasAdditional(ValidatorExpected expected, string key)
        {
            return GetAdditionalRaw(expected, key) != null;
        }

        /// <summary>The string value of the first present key, so accepted key spellings stay together.</summary>
        protected string FirstAdditionalString(ValidatorExpected expected, params string[] keys)
        {
            // Keys are tried in order, and a blank or whitespace value moves on to the next key,
            // so an empty first spelling does not hide a filled second one.
            foreach (string key in keys)
            {
                string value = GetAdditionalString(expected, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return null;
        }

        protected static bool? GetAdditionalNullableBool(ValidatorExpected expected, string key)
        {
            return ToNullableBool(GetAdditionalRaw(expected, key));
        }

        protected static bool TryGetAdditionalDouble(ValidatorExpected expected, string key, out double value)
        {
            return TryToDouble(GetAdditionalRaw(expected, key), out value);
        }

        /// <summary>
        /// Accepts whole numbers only: 3.0 and "7" give 3 and 7, while 2.5 or non-numeric text
        /// gives null.
        /// </summary>
        protected static int? GetAdditionalNullableInt(ValidatorExpected expected, string key)
        {
            if (!TryToDouble(GetAdditionalRaw(expected, key), out double d))
                return null;
            // The 1e-9 tolerance absorbs binary rounding, so 2.9999999999 still counts as 3.
            if (Math.Abs(d - Math.Round(d)) > 1e-9)
                return null;
            return (int)Math.Round(d);
        }

        protected static List<string> GetAdditionalStringList(ValidatorExpected expected, string key)
        {
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null)
                return null;

            // Array items that are JSON null or blank after trimming are dropped, so [" A ", null,
            // ""] gives just A.
            if (raw is JArray arr)
            {
                return arr
                    .Where(t => t != null && t.Type != JTokenType.Null)
                    .Select(t => ValueToString(t).Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
            }

            string text = ValueToString(raw);
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();

            // A scalar is split on commas, so "Sales, ,Cost" gives Sales and Cost.
            return text.Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>Array items (or a single value) for membership validators: graders accept any
        /// one acceptable state (e.g. allowEdit true or false), not only the one seeded default.</summary>
        protected static List<object> GetAdditionalValueList(ValidatorExpected expected, string key)
        {
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null)
                return null;

            // Primitive items are unwrapped to their CLR values; nested objects or arrays stay as
            // tokens.
            if (raw is JArray arr)
                return arr.Select(t => t is JValue jv ? jv.Value : (object)t).ToList();

            if (raw is JValue jvScalar)
            {
                // A string scalar is split on commas into trimmed strings, so "true, false" gives
                // two string entries, not booleans.
                if (jvScalar.Type == JTokenType.String)
                    return ((string)jvScalar.Value).Split(',').Select(x => (object)x.Trim()).Where(x => ((string)x).Length > 0).ToList();
                return new List<object>() { jvScalar.Value };
            }

            return new List<object>() { raw };
        }

        /// <summary>
        /// Produces culture-independent text. JSON tokens are unwrapped or written compactly,
        /// booleans are lowercase, and numbers use the invariant culture, so 1.5 stays "1.5" under
        /// a comma-decimal locale.
        /// </summary>
        protected static string ValueToString(object value)
        {
            if (value == null)
                return null;

            if (value is JValue jv)
                value = jv.Value;

            if (value == null)
                return null;

            if (value is JToken token)
                return token.ToString(Newtonsoft.Json.Formatting.None);

            if (value is bool b)
                return b ? "true" : "false";

            if (value is IFormattable fmt)
                return fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture);

            return value.ToString();
        }

        /// <summary>
        /// Converts numeric CLR types directly and dates to OLE Automation serial numbers, and
        /// rejects bools. Anything else is parsed as invariant text after stripping a leading
        /// equals sign and one pair of surrounding quotes, so ="12.5" gives 12.5.
        /// </summary>
        protected static bool TryToDouble(object value, out double result)
        {
            result = 0;
            if (value == null)
                return false;

            if (value is JValue jv)
                value = jv.Value;

            if (value == null)
                return false;

            if (value is double d)
            {
                result = d;
                return !double.IsNaN(d);
            }

            if (value is float f)
            {
                result = f;
                return true;
            }

            if (value is int i)
            {
                result = i;
                return true;
            }

            if (value is long lng)
            {
                result = lng;
                return true;
            }

            if (value is decimal dec)
            {
                result = (double)dec;
                return true;
            }

            if (value is short sh)
            {
                result = sh;
                return true;
            }

            if (value is byte by)
            {
                result = by;
                return true;
            }

            // Booleans are rejected so that true does not read as 1; ToNullableBool handles them
            // before it calls here.
            if (value is bool)
                return false;

            if (value is DateTime dt)
            {
                result = dt.ToOADate();
                return true;
            }

            string s = value.ToString().Trim();
            if (s.StartsWith("="))
                s = s.Substring(1).Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                s = s.Substring(1, s.Length - 2);

            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separator, so "1e3" parses as 1000 while "1,5" fails.
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Returns null rather than false for anything unrecognised, so callers can tell "not
        /// given" from "false".
        /// </summary>
        protected static bool? ToNullableBool(object value)
        {
            if (value == null)
                return null;

            if (value is JValue jv)
                value = jv.Value;

            if (value == null)
                return null;

            if (value is bool b)
                return b;

            // Numbers count only as 1 or 0, so 2 gives null. Strings skip this branch and take the
            // text rules below.
            if (!(value is string) && TryToDouble(value, out double dbl))
            {
                if (dbl == 1) return true;
                if (dbl == 0) return false;
                return null;
            }

            string s = value.ToString().Trim();
            // bool.TryParse ignores case, so "TRUE" and "False" are accepted.
            if (bool.TryParse(s, out bool parsed))
                return parsed;
            // yes and no are case-insensitive, but 1 and 0 must match exactly, so "1.0" gives
            // null.
            if (s == "1" || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase))
                return true;
            if (s == "0" || string.Equals(s, "no", StringComparison.OrdinalIgnoreCase))
                return false;

            return null;
        }

        /// <summary>
        /// An expected object that holds none of the keys a validator can check is a content pack
        /// defect and never a pass.
        /// </summary>
        protected TaskResult NoCheckableExpectation(ValidatorRule rule, string acceptedKeys)
        {
            // Reported as a Fail, never a pass, and lists the accepted keys so the content can be
            // corrected.
            return Fail(
                rule,
                "validator has no checkable expectation (content pack defect): the expected object contains none of the keys this validator can verify.",
                "Expected one of: " + acceptedKeys + ".");
        }

        /// <summary>
        /// The prefix lets a fail caused by bad rule content be told apart from one caused by the
        /// workbook.
        /// </summary>
        protected TaskResult Misconfigured(ValidatorRule rule, string detail, string expected)
        {
            return Fail(rule, "validator misconfigured: " + detail, expected);
        }

        /// <summary>The workbook could not be read: that is a fail, and it is never handed to
        /// <see cref="Misconfigured"/>, which would call it a content pack defect.</summary>
        protected TaskResult CouldNotRead(ValidatorRule rule, string what, string expected)
        {
            return Fail(
                rule,
                "could not read " + what + " from Excel; no evidence the task was done.",
                expected);
        }

        /// <summary>Grade a set of checks: <paramref name="passed"/> of <paramref name="total"/> passed.
        /// Full points only when every check passed; with partial credit allowed and some checks passed,
        /// a rounded share that never reaches the full value; otherwise Fail. No checks at all is a Fail.
        /// </summary>
        protected TaskResult Score(ValidatorRule rule, int passed, int total, string evidence, string expected)
        {
            if (total <= 0)
                return Fail(rule, "No checks were evaluated. " + evidence, expected);
            if (passed >= total)
                return Pass(rule, evidence);
            if (passed > 0 && rule.AllowPartialCredit)
            {
                // Rounded, but never to the full value unless every check passed: 3 of 4 is not a pass.
                int credit = (int)Math.Round((double)passed / total * rule.Points, MidpointRounding.AwayFromZero);
                // With 10 points, 3 of 4 gives 7.5, which rounds to 8 and stays Partial. With 1
                // point, 3 of 4 rounds to 1, is capped to 0 and falls through to Fail.
                if (credit >= rule.Points)
                    credit = rule.Points - 1;
                if (credit > 0)
                    return Partial(rule, credit, evidence, expected + string.Format(" ({0}/{1} checks passed)", passed, total));
            }
            // Reached when nothing passed, when partial credit is off, or when the capped share is
            // zero.
            return Fail(rule, evidence, expected + string.Format(" ({0}/{1} checks passed)", passed, total));
        }

        /// <summary>
        /// Missing or unrecognised values fall back to defaultValue.
        /// </summary>
        protected bool GetAdditionalBool(ValidatorExpected expected, string key, bool defaultValue = false)
        {
            return GetAdditionalNullableBool(expected, key) ?? defaultValue;
        }

        protected int GetAdditionalInt(ValidatorExpected expected, string key, int defaultValue = 0)
        {
            return GetAdditionalNullableInt(expected, key) ?? defaultValue;
        }

        /// <summary>
        /// Null or empty input is returned as is; "$b$2 " becomes "B2".
        /// </summary>
        protected static string NormalizeAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return address;
            return address.Replace("$", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Null or empty input becomes "" so comparisons never see null. "=$A$1;$A$5" becomes
        /// "A1,A5", so semicolon and comma list separators compare equal.
        /// </summary>
        protected static string NormalizeDvFormula(string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return "";
            return formula.TrimStart('=').Trim().Replace("$", "").Replace(";", ",").ToUpperInvariant();
        }
    }
}
