namespace MileLix.ExamEngine.Ooxml
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Reads conditional-format rules from an .xlsx package (<c>xl/worksheets/sheetN.xml</c>)
    /// directly.
    ///
    /// The OOXML part carries exactly the rule list that was saved, so it does not
    /// depend on which rendering Excel happens to use.
    ///
    /// Expression rules (<c>cfRule type="expression"</c>) are returned with their formula.
    /// </summary>
    public static class ConditionalFormatXmlReader
    {
        /// <summary>An <c>expression</c> rule recovered from the sheet part.</summary>
        public sealed class ExpressionRule
        {
            /// <summary>
            /// The sqref of the enclosing conditionalFormatting block, shared by every rule in it.
            /// </summary>
            public string Sqref { get; set; }

            /// <summary>
            /// The formula, with the future-function prefixes the file format requires
            /// stripped and a single leading <c>=</c>, as Excel's own API reports it.
            /// </summary>
            public string Formula { get; set; }

            /// <summary>
            /// Zero when the priority attribute is missing or not an integer.
            /// </summary>
            public int Priority { get; set; }
        }

        /// <summary>
        /// The <c>expression</c> rules on a worksheet, in file order within each
        /// <c>conditionalFormatting</c> block. The formula is normalised to Excel's own
        /// convention (leading <c>=</c>, future-function prefixes removed).
        /// </summary>
        public static List<ExpressionRule> ReadExpressionRules(string packagePath, string worksheet)
        {
            List<ExpressionRule> result = new List<ExpressionRule>();
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                OoxmlPackage.SheetPart sheet = pkg.FindSheet(worksheet);
                if (sheet == null || sheet.IsChartSheet)
                {
                    return result;
                }
                XDocument doc = pkg.Load(sheet.PartPath);
                if (doc == null || doc.Root == null)
                {
                    return result;
                }
                foreach (XElement block in OoxmlPackage.Children(doc.Root, "conditionalFormatting"))
                {
                    string sqref = OoxmlPackage.Attr(block, "sqref");
                    foreach (XElement rule in OoxmlPackage.Children(block, "cfRule"))
                    {
                        // Rules of any other type, such as cellIs or colorScale, are skipped here;
                        // ReadRules returns every type.
                        if (!string.Equals(OoxmlPackage.Attr(rule, "type"), "expression", System.StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        XElement formula = OoxmlPackage.Children(rule, "formula").FirstOrDefault();
                        // Expression rules with an empty formula are left out rather than reported
                        // as "=".
                        if (formula == null || string.IsNullOrWhiteSpace(formula.Value))
                        {
                            continue;
                        }
                        int priority;
                        // The TryParse result is ignored on purpose: a failed parse leaves
                        // priority at 0.
                        int.TryParse(OoxmlPackage.Attr(rule, "priority"), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out priority);
                        result.Add(new ExpressionRule
                        {
                            Sqref = sqref,
                            Formula = "=" + StripFutureFunctionPrefixes(formula.Value.Trim()),
                            Priority = priority
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the <c>_xlfn.</c> and <c>_xlfn._xlws.</c> prefixes the file format puts
        /// on newer functions.
        /// </summary>
        private static string StripFutureFunctionPrefixes(string formula)
        {
            // The longer "_xlfn._xlws." prefix must be removed first; stripping "_xlfn." first
            // would leave a stray "_xlws." behind.
            return formula.Replace("_xlfn._xlws.", string.Empty).Replace("_xlfn.", string.Empty);
        }

        public sealed class FileRule
        {
            public string Type { get; set; }
            public string Sqref { get; set; }
            public int Priority { get; set; }
        }

        /// <summary>
        /// The conditional-format rules on a worksheet, in the order they appear in the part.
        /// </summary>
        public static List<FileRule> ReadRules(string packagePath, string worksheet)
        {
            // Unlike ReadExpressionRules, this keeps rules of every type, including those with a
            // null type or empty formula.
            List<FileRule> result = new List<FileRule>();
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                OoxmlPackage.SheetPart sheet = pkg.FindSheet(worksheet);
                if (sheet == null || sheet.IsChartSheet)
                {
                    return result;
                }
                XDocument doc = pkg.Load(sheet.PartPath);
                if (doc == null || doc.Root == null)
                {
                    return result;
                }
                foreach (XElement block in OoxmlPackage.Children(doc.Root, "conditionalFormatting"))
                {
                    string sqref = OoxmlPackage.Attr(block, "sqref");
                    foreach (XElement rule in OoxmlPackage.Children(block, "cfRule"))
                    {
                        int priority;
                        int.TryParse(OoxmlPackage.Attr(rule, "priority"), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out priority);
                        result.Add(new FileRule
                        {
                            Type = OoxmlPackage.Attr(rule, "type"),
                            Sqref = sqref,
                            Priority = priority
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Converts a multi-range <c>sqref</c> to a sorted, comma-separated upper-case form without <c>$</c>.
        /// </summary>
        public static string NormalizeSqref(string sqref)
        {
            if (string.IsNullOrWhiteSpace(sqref))
            {
                return string.Empty;
            }
            // Spaces (the file's separator) and commas are both accepted. For example "$B$2:B5 a1"
            // becomes "A1,B2:B5", which makes the comparison independent of order.
            List<string> parts = sqref.Replace("$", string.Empty)
                .Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().ToUpperInvariant())
                .OrderBy(p => p, System.StringComparer.Ordinal)
                .ToList();
            return string.Join(",", parts);
        }

    }
}
