/*
 * Reads formatting facts from an Excel range through late-bound COM calls and turns each into a
 * short string. A null or DBNull answer becomes "mixed". Each reader fetches the child COM objects
 * it needs (cells, font, interior, style, borders) and derives its string. It then releases those
 * objects in a finally block, so they are freed even when a call throws. Colors go through
 * ColorToHex, borders through MapBorder and underlines through MapUnderline.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Excel COM bridge.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        #region Read

        /// <summary>
        /// A null or DBNull value short-circuits to "mixed" before map runs, so map never receives
        /// either.
        /// </summary>
        private static string Mixed(object value, Func<object, string> map) =>
            value == null || value is DBNull ? "mixed" : map(value);

        /// <summary>
        /// Only the top-left cell's merge area is read, so the result describes the range's first
        /// cell.
        /// </summary>
        private static string ReadMergeArea(dynamic rng)
        {
            dynamic cells = null, cell = null, area = null;
            try
            {
                cells = rng.Cells;
                cell = cells[1, 1];
                area = cell.MergeArea;
                return PlainAddress(area);
            }
            finally
            {
                // Released in reverse order of acquisition; each variable starts null, so a
                // failure partway releases only what was obtained.
                ComCleanup.Release(area);
                ComCleanup.Release(cell);
                ComCleanup.Release(cells);
            }
        }

        private static string ReadFontProperty(dynamic rng, string property)
        {
            dynamic font = null;
            try
            {
                font = rng.Font;
                // Any property name not matched below, including unknown ones, falls through to
                // the font color.
                switch (property)
                {
                    case "fontName": return Mixed((object)font.Name, v => Convert.ToString(v, CultureInfo.InvariantCulture));
                    // The format "0.##" drops trailing zeros, e.g. 11.0 gives "11" and 10.5 gives
                    // "10.5".
                    case "fontSize": return Mixed((object)font.Size, v => Convert.ToDouble(v).ToString("0.##", CultureInfo.InvariantCulture));
                    case "bold": return Mixed((object)font.Bold, v => Convert.ToBoolean(v) ? "true" : "false");
                    case "italic": return Mixed((object)font.Italic, v => Convert.ToBoolean(v) ? "true" : "false");
                    case "strikethrough": return Mixed((object)font.Strikethrough, v => Convert.ToBoolean(v) ? "true" : "false");
                    case "underline": return Mixed((object)font.Underline, v => MapUnderline(Convert.ToInt32(v)));
                    default:
                        // Converting to Int64 before masking keeps values above the Int32 range
                        // from overflowing; the mask keeps only the low 24 bits, e.g. 0x1000000FF
                        // becomes 0xFF.
                        return Mixed((object)font.Color, v => ColorToHex(Convert.ToInt32(Convert.ToInt64(v) & 0xFFFFFF)));
                }
            }
            finally
            {
                ComCleanup.Release(font);
            }
        }

        private static string ReadFill(dynamic rng)
        {
            dynamic interior = null;
            try
            {
                interior = rng.Interior;
                var pattern = interior.Pattern;
                // Pattern is checked before color, so an empty or gradient fill never reaches the
                // color read.
                if (pattern == null || pattern is DBNull) return "mixed";
                int pat = Convert.ToInt32(pattern);
                if (pat == (int)XlPattern.xlPatternNone) return "none";
                if (pat == (int)XlPattern.xlPatternLinearGradient ||
                    pat == (int)XlPattern.xlPatternRectangularGradient) return "gradient";
                return Mixed((object)interior.Color, v => ColorToHex(Convert.ToInt32(Convert.ToInt64(v) & 0xFFFFFF)));
            }
            finally
            {
                ComCleanup.Release(interior);
            }
        }

        private static string ReadStyleName(dynamic rng)
        {
            dynamic style = null;
            try
            {
                style = rng.Style;
                if (style == null || style is DBNull) return "mixed";
                return (string)style.Name;
            }
            finally
            {
                ComCleanup.Release(style);
            }
        }

        private static string ReadBorder(dynamic rng, int index)
        {
            dynamic borders = null, b = null;
            try
            {
                borders = rng.Borders;
                b = borders[index];
                var line = b.LineStyle;
                var weight = b.Weight;
                // A border yields a mapped value only when both its line style and weight are
                // defined; either one missing gives "mixed".
                if (line == null || line is DBNull || weight == null || weight is DBNull)
                    return "mixed";
                return MapBorder(Convert.ToInt32(line), Convert.ToInt32(weight));
            }
            finally
            {
                ComCleanup.Release(b);
                ComCleanup.Release(borders);
            }
        }
        #endregion
    }
}
