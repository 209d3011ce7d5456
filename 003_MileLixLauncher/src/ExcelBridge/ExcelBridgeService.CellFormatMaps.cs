/*
 * Turns workbook and cell formatting values read through COM into short strings.
 * ReadNormalStyleFont walks from Styles to the "Normal" style to its Font, returns one font
 * property as text and releases each COM object it obtained. The Map methods are plain switches
 * from integer codes to lowercase names. Each one returns a fallback string for an unknown code
 * instead of throwing, so unexpected codes still yield readable text.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Excel COM Bridge 服务实现。
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// The property argument picks the result, and any value other than the font-name and
        /// font-size keys, including null, falls through to the color branch.
        /// </summary>
        private static string ReadNormalStyleFont(dynamic wb, string property)
        {
            dynamic styles = null;
            dynamic normalStyle = null;
            dynamic font = null;
            try
            {
                styles = wb.Styles;
                normalStyle = styles["Normal"];
                font = normalStyle.Font;
                switch (property)
                {
                    case "normalStyleFontName":
                        return (string)font.Name;
                    case "normalStyleFontSize":
                        // Size is formatted with at most two decimals in invariant culture, so
                        // 11.0 gives "11" and 10.5 gives "10.5" whatever the machine's locale.
                        return Convert.ToDouble(font.Size).ToString("0.##", CultureInfo.InvariantCulture);
                    default:
                        // Masking to the low 24 bits before the Int32 conversion keeps any larger
                        // color value from overflowing the cast.
                        return ColorToHex(Convert.ToInt32(Convert.ToInt64(font.Color) & 0xFFFFFF));
                }
            }
            finally
            {
                ComCleanup.Release(font);
                ComCleanup.Release(normalStyle);
                ComCleanup.Release(styles);
            }
        }

        private static string MapHorizontalAlignment(int value)
        {
            switch (value)
            {
                case 1: return "general";
                case -4131: return "left";
                case -4108: return "center";
                case -4152: return "right";
                case -4130: return "justify";
                case 5: return "fill";
                case -4117: return "distributed";
                case 7: return "centerAcrossSelection";
                // Unknown codes fall back to invariant decimal text, so 99 becomes "99".
                default: return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string MapVerticalAlignment(int value)
        {
            switch (value)
            {
                case -4160: return "top";
                case -4108: return "center";
                case -4107: return "bottom";
                case -4130: return "justify";
                case -4117: return "distributed";
                default: return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string MapOrientation(int value)
        {
            // Known codes become angle strings, and any other value passes through, so 45 becomes
            // "45".
            switch (value)
            {
                case -4166: return "vertical";
                case -4171: return "90";
                case -4170: return "-90";
                case -4128: return "0";
                default: return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string MapUnderline(int value)
        {
            switch (value)
            {
                case -4142: return "none";
                case 2: return "single";
                case -4119: return "double";
                case 4: return "singleAccounting";
                case 5: return "doubleAccounting";
                default: return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string MapBorder(int lineStyle, int weight)
        {
            // thick only affects the dashed styles below. For lineStyle 1 the weight is checked
            // case by case, and any weight other than -4138, 4 or 1 yields "thin".
            bool thick = weight == -4138 || weight == 4;
            switch (lineStyle)
            {
                case -4142: return "none";
                case 1:
                    if (weight == -4138) return "medium";
                    if (weight == 4) return "thick";
                    if (weight == 1) return "hair";
                    return "thin";
                case -4115: return thick ? "mediumDashed" : "dashed";
                case 4: return thick ? "mediumDashDot" : "dashDot";
                case 5: return thick ? "mediumDashDotDot" : "dashDotDot";
                case 13: return "slantDashDot";
                case -4119: return "double";
                case -4118: return "dotted";
                // Unlike the other maps, this fallback carries a prefix, so code 99 becomes
                // "lineStyle 99".
                default: return "lineStyle " + lineStyle.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
