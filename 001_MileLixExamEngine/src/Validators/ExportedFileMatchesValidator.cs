/*
 * Checks that a file with a configured name was saved next to the workbook, has the expected
 * format and, for text formats, contains given snippets. ValidateCore reads the expected settings
 * and rejects incomplete or contradictory rules first. It then asks the Excel bridge for the
 * file's information and separates folder or read errors from a file that is simply missing.
 * Finally it counts one format check plus one check per snippet, and passes the pass and total
 * counts with their evidence to Score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    public class ExportedFileMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// Maps each accepted extension, case-insensitively, to the format name compared with the
        /// detected format. Several extensions share a name: "oxps" and "xps" both expect "xps",
        /// and csv, txt and prn all expect "text".
        /// </summary>
        private static readonly Dictionary<string, string> Formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "pdf", "pdf" }, { "xps", "xps" }, { "oxps", "xps" },
            { "csv", "text" }, { "txt", "text" }, { "prn", "text" },
            { "xlsx", "xlsx" }, { "xlsm", "xlsm" }, { "xlsb", "xlsb" }, { "xls", "xls" }, { "ods", "ods" }
        };

        public override ValidatorType Type { get { return ValidatorType.ExportedFileMatches; } }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var expected = rule.Expected;
            var fileName = ValueToString(GetAdditionalRaw(expected, "fileName"));
            if (string.IsNullOrWhiteSpace(fileName)) return NoCheckableExpectation(rule, "fileName, fileFormat, containsText");
            fileName = fileName.Trim();

            if (!ExportedFileInspector.IsPlainFileName(fileName))
                return Misconfigured(rule, "expected.fileName '" + fileName + "' must be a plain file name (no folders).", "Expected a file name such as \"Report.pdf\".");

            var extension = ValueToString(GetAdditionalRaw(expected, "fileFormat"));
            // An explicit fileFormat overrides the file name's extension; for example, fileName
            // "Report.pdf" with no fileFormat gives "pdf", which maps to "pdf".
            extension = string.IsNullOrWhiteSpace(extension) ? Path.GetExtension(fileName).TrimStart('.') : extension.Trim().TrimStart('.');
            string expectedFormat;
            if (!Formats.TryGetValue(extension, out expectedFormat))
                return Misconfigured(rule, "unknown file format '" + extension + "' (use " + string.Join(", ", Formats.Keys) + ").", "Expected a known file format.");

            var containsText = GetAdditionalStringList(expected, "containsText") ?? new List<string>();
            // Snippets are searched only in text formats, so containsText combined with pdf or
            // xlsx is reported as a configuration error rather than as a failed check.
            if (containsText.Count > 0 && expectedFormat != "text")
                return Misconfigured(rule, "expected.containsText can only be checked for text files (csv, txt, prn).", "Expected containsText only with a text format.");

            var intent = "Expected a " + extension.ToUpperInvariant() + " file '" + fileName
                + "' saved in the workbook's folder" + (containsText.Count > 0 ? " containing " + string.Join(", ", containsText.Select(t => "'" + t + "'")) : string.Empty) + ".";

            ExportedFileInfo info;
            // A bridge exception is reported as unreadable rather than as a student failure.
            try { info = excel.GetExportedFile(fileName); }
            catch (Exception ex) { return CouldNotRead(rule, "the folder of the workbook (" + ex.Message + ")", intent); }
            // A null result, or a missing file that comes with an error, means the folder itself
            // could not be inspected; a missing file without an error is failed below.
            if (info == null || (!info.Exists && info.Error != null))
                return CouldNotRead(rule, "the folder of the workbook" + (info?.Error != null ? " (" + info.Error + ")" : string.Empty), intent);

            if (!info.Exists)
                return Fail(rule, "There is no file named '" + fileName + "' in the workbook's folder" + (string.IsNullOrEmpty(info.Folder) ? "." : " (" + info.Folder + ").")
                    + " Save it in the same folder as the workbook, with exactly this name.", intent);
            // The file exists but its content could not be read.
            if (info.Error != null)
                return CouldNotRead(rule, "'" + fileName + "' (" + info.Error + ")", intent);

            var tally = new CheckTally();
            // The format check is always counted once and compares the detected format with the
            // mapped name, so a ".prn" file detected as "text" passes.
            var formatOk = string.Equals(info.DetectedFormat, expectedFormat, StringComparison.OrdinalIgnoreCase);
            tally.Add(formatOk, "'" + fileName + "' (" + info.Length.ToString("N0", CultureInfo.InvariantCulture) + " bytes) is " + DescribeFormat(info.DetectedFormat) + " (expected " + extension.ToUpperInvariant() + ").");

            foreach (var snippet in containsText)
            {
                // A case-insensitive substring search; a null Text counts as not found for every
                // snippet.
                var found = info.Text != null && info.Text.IndexOf(snippet, StringComparison.OrdinalIgnoreCase) >= 0;
                tally.Add(found, found ? "the file contains '" + snippet + "'." : "the file does not contain '" + snippet + "'.");
            }

            return Score(rule, tally.Passed, tally.Total, tally.Evidence, intent);
        }

        /// <summary>
        /// Turns a detected format name into evidence wording; null reads as unreadable, and any
        /// unlisted name is uppercased, e.g. "xlsx" becomes "a file with XLSX content".
        /// </summary>
        private static string DescribeFormat(string detected)
        {
            switch (detected)
            {
                case "text": return "a text file";
                case "empty": return "empty";
                case "unknown": return "not a recognized file type";
                case "zip": return "a zip package that is not a workbook";
                case null: return "unreadable";
                default: return "a file with " + detected.ToUpperInvariant() + " content";
            }
        }
    }
}
