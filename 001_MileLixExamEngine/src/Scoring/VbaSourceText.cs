/*
 * Pulls VBA procedure text out of module source and reduces code to a comment-free form for text
 * matching. ExtractProcedure returns the lines from a procedure's header through its End line.
 * NormalizeForMatching joins continued lines, drops Rem lines and apostrophe comments, trims each
 * line and removes blank ones. Both methods first turn CRLF and lone CR into LF and join their
 * output with "\n".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MileLix.ExamEngine.Scoring
{
    public static class VbaSourceText
    {
        /// <summary>
        /// The match is anchored at line start, so "End If" and "Exit Sub" never end a procedure.
        /// </summary>
        private static readonly Regex EndLine = new Regex(@"^\s*End\s+(?:Sub|Function|Property)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex RemLine = new Regex(@"^\s*Rem(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string ExtractProcedure(string moduleCode, string name)
        {
            if (string.IsNullOrEmpty(moduleCode) || string.IsNullOrWhiteSpace(name)) return null;
            // The negative lookahead stops the name "Calc" from matching "Calculate". Only the
            // first matching header is taken, so for Property Get and Let pairs it is whichever
            // appears first.
            var header = new Regex(@"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(?:Sub|Function|Property\s+(?:Get|Let|Set))\s+" + Regex.Escape(name.Trim()) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var lines = SplitLines(moduleCode);
            for (var start = 0; start < lines.Length; start++)
            {
                if (!header.IsMatch(lines[start])) continue;
                var extracted = new StringBuilder();
                for (var end = start; end < lines.Length; end++)
                {
                    if (end > start) extracted.Append('\n');
                    extracted.Append(lines[end]);
                    // The header line itself is never tested for an end, and without any End line
                    // the extract runs to the end of the module.
                    if (end > start && EndLine.IsMatch(lines[end])) break;
                }
                return extracted.ToString();
            }
            return null;
        }

        public static string NormalizeForMatching(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            var logicalLines = new List<string>();
            var logical = new StringBuilder();
            foreach (var raw in SplitLines(code))
            {
                // The first physical line keeps its indentation, while continuation pieces are
                // trimmed on both sides.
                var piece = logical.Length > 0 ? raw.Trim() : raw.TrimEnd();
                // For example, "x = a + _" followed by "    b" becomes "x = a + b".
                if (piece.EndsWith(" _", StringComparison.Ordinal) || piece == "_")
                {
                    logical.Append(piece.Substring(0, piece.Length - 1).TrimEnd()).Append(' ');
                    continue;
                }
                logical.Append(piece);
                logicalLines.Add(logical.ToString());
                logical.Clear();
            }
            if (logical.Length > 0) logicalLines.Add(logical.ToString());

            var lines = new List<string>();
            foreach (var line in logicalLines)
            {
                var visible = RemLine.IsMatch(line) ? string.Empty : StripComment(line).Trim();
                if (visible.Length > 0) lines.Add(visible);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A doubled quote inside a string toggles twice, so the state stays correct. For example,
        /// `s = "it's" ' note` is cut to `s = "it's" `.
        /// </summary>
        public static string StripComment(string line)
        {
            if (string.IsNullOrEmpty(line)) return line ?? string.Empty;
            var inString = false;
            for (var index = 0; index < line.Length; index++)
            {
                var ch = line[index];
                if (ch == '"') { inString = !inString; continue; }
                if (ch == '\'' && !inString) return line.Substring(0, index);
            }
            return line;
        }

        private static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
