/*
 * Turns exam domain identifiers into display names through a static, case-insensitive lookup
 * table, and picks a certification code for an Enums.Domain by its numeric value: 100 or less
 * gives "MO-211", 101 or more gives "MO-210".
 */
using System;
using System.Collections.Generic;

namespace MileLix.Contracts
{
    /// <summary>
    /// Справочник доменов экзамена: отображаемые имена и коды сертификации.
    /// </summary>
    public static class DomainCatalog
    {
        /// <summary>Человеческое имя домена. Неизвестный id возвращается как есть.</summary>
        public static string DisplayName(string domainId)
        {
            // Null, empty or whitespace-only ids return "Unknown" here, so the Trim call below
            // never sees null.
            if (string.IsNullOrWhiteSpace(domainId)) return "Unknown";
            // The lookup trims the id and ignores case, so " managecharts " finds "Manage Charts".
            // A miss returns the caller's original, untrimmed id.
            return Names.TryGetValue(domainId.Trim(), out string name) ? name : domainId;
        }

        /// <summary>Код сертификации, к которой относится домен.</summary>
        public static string Certification(Enums.Domain domain)
            => (int)domain <= 100 ? "MO-211" : "MO-210";

        /// <summary>
        /// The ordinal ignore-case comparer is what makes key case irrelevant to DisplayName.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ManageWorkbookOptionsAndSettings"] =
                "Manage Workbook Options & Settings",
            ["ManageAndFormatData"]                  = "Manage & Format Data",
            ["CreateAdvancedFormulasAndMacros"]      = "Create Advanced Formulas & Macros",
            ["ManageAdvancedChartsAndTables"]        = "Manage Advanced Charts & Tables",
            ["ManageWorksheetsAndWorkbooks"]         = "Manage Worksheets & Workbooks",
            ["ManageDataCellsAndRanges"]             = "Manage Data Cells & Ranges",
            ["ManageTablesAndTableData"]             = "Manage Tables & Table Data",
            ["PerformOperationsByUsingFormulasAndFunctions"] =
                "Perform Operations with Formulas & Functions",
            ["ManageCharts"]                         = "Manage Charts"
        };
    }
}
