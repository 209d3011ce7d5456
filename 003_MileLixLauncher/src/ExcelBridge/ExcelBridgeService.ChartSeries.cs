/*
 * Reads one chart series through late-bound COM into a SeriesInfo, with its name, formula, X and Y
 * ranges, axis group, chart type, error-bar flag and trendlines. The X and Y ranges come from
 * splitting the series formula text, and the X range is then passed to ReadHeaderAbove to get a
 * category header. Every COM object fetched for the trendlines is released in a finally block,
 * whether reading it succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : MileLix.Contracts.Interfaces.IExcelBridge
    {
        private SeriesInfo ReadSeries(dynamic s, int index, dynamic wb)
        {
            var si = new SeriesInfo { Index = index };
            si.Name = TryString(() => (string)s.Name);
            si.Formula = TryString(() => (string)s.Formula);

            // For "=SERIES(Sheet1!$B$1,Sheet1!$A$2:$A$5,Sheet1!$B$2:$B$5,1)" the parts are the
            // name cell, the X range, the Y range and "1", so index 1 is the X range and index 2
            // is the Y range.
            var parts = SplitSeriesFormula(si.Formula);
            if (parts != null)
            {
                // An empty argument, as in "=SERIES(,,Sheet1!$B$2:$B$5,1)", leaves the property
                // null, and then no category header is looked up.
                if (parts.Count > 1 && parts[1].Length > 0) si.XValues = parts[1];
                if (parts.Count > 2 && parts[2].Length > 0) si.Values  = parts[2];
                if (si.XValues != null)
                    si.CategoryHeader = ReadHeaderAbove(wb, si.XValues);
            }

            si.AxisGroup = TryInt(() => (int)s.AxisGroup);

            var type = TryInt(() => (int)s.ChartType);
            // ChartType stays null when the number can't be read.
            si.ChartType = type.HasValue ? MapChartType(type.Value) : null;

            si.HasErrorBars = TryBool(() => (bool)s.HasErrorBars);

            dynamic tls = null;
            try
            {
                tls = s.Trendlines();
                int count = (int)tls.Count;
                var list = new List<TrendlineInfo>();
                // The COM collection is 1-based, so the loop runs from 1 through Count.
                for (int i = 1; i <= count; i++)
                {
                    dynamic tl = null;
                    try
                    {
                        tl = tls.Item(i);
                        list.Add(new TrendlineInfo
                        {
                            Type            = MapTrendlineType(TryInt(() => (int)tl.Type)),
                            DisplayEquation = TryBool(() => (bool)tl.DisplayEquation),
                            DisplayRSquared = TryBool(() => (bool)tl.DisplayRSquared),
                            PolynomialOrder = TryInt(() => (int)tl.Order),
                            MovingAveragePeriod = TryInt(() => (int)tl.Period)
                        });
                    }
                    finally { ComCleanup.Release(tl); }
                }
                // The list is assigned only after every trendline is read. Any exception in this
                // block leaves Trendlines null instead of partly filled, so null means the
                // trendlines could not be read, while an empty list means the series has none.
                si.Trendlines = list;
            }
            catch { si.Trendlines = null; /* no trendlines */ }
            finally { ComCleanup.Release(tls); }

            return si;
        }

        private static string MapTrendlineType(int? type)
        {
            if (!type.HasValue) return null;

            const int xlMovingAvg  = 6;
            const int xlLogarithmic = -4133;
            const int xlExponential = 5;
            const int xlLinear     = -4132;
            const int xlPolynomial = 3;
            const int xlPower      = 4;

            switch (type.Value)
            {
                case xlMovingAvg:
                    return "MovingAverage";
                case xlLogarithmic:
                    return "Logarithmic";
                case xlExponential:
                    return "Exponential";
                case xlLinear:
                    return "Linear";
                case xlPolynomial:
                    return "Polynomial";
                case xlPower:
                    return "Power";
                default:
                    // An unlisted code such as 7 gives "Unknown(7)". The invariant culture keeps
                    // negative codes free of culture-specific minus signs.
                    return "Unknown(" + type.Value.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// Splits the text inside SERIES(...) at top-level commas and trims each argument. Quote
        /// characters are kept in the output.
        /// </summary>
        private static List<string> SplitSeriesFormula(string formula)
        {
            if (string.IsNullOrEmpty(formula)) return null;
            string trimmed = formula.Trim();
            int open = trimmed.IndexOf('(');
            // Returns null when the text is missing, has no '(' or doesn't start with SERIES once
            // leading '=' signs are removed.
            if (open < 0 || !trimmed.TrimStart('=').StartsWith("SERIES",
                StringComparison.OrdinalIgnoreCase)) return null;
            string body = trimmed.Substring(open + 1);
            // Only one trailing ')' is removed, which is the one that closes SERIES.
            if (body.EndsWith(")")) body = body.Substring(0, body.Length - 1);

            var args  = new List<string>();
            var curr  = new System.Text.StringBuilder();
            int depth = 0;
            bool inString = false;
            bool inDouble = false;
            foreach (char c in body)
            {
                // Commas inside quoted sheet names or strings must not split, so the quote state
                // is tracked. A doubled '' inside a name toggles the state twice and leaves it
                // unchanged.
                if (c == '\'' && !inDouble) { inString = !inString; }
                else if (c == '"' && !inString) { inDouble = !inDouble; }
                else if (!inString && !inDouble)
                {
                    // Parentheses and braces raise the depth, so a union like (A1,A3) or an array
                    // {1,2} stays one argument.
                    if (c == '(' || c == '{') depth++;
                    else if (c == ')' || c == '}') depth--;
                    else if (c == ',' && depth == 0)
                    {
                        args.Add(curr.ToString().Trim());
                        curr.Clear();
                        continue;
                    }
                }
                curr.Append(c);
            }
            // The text after the last comma is added here, so "SERIES()" yields a single empty
            // argument.
            args.Add(curr.ToString().Trim());
            return args;
        }
    }
}
