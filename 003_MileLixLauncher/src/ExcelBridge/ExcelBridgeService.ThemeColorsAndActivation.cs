/*
 * Turns an Excel theme color index plus a tint/shade value into a "#RRGGBB" string, and activates
 * an open workbook by name. Color lookup reads the active workbook's theme color scheme through
 * late-bound COM calls. If no workbook is active or any of those calls throws, it falls back to a
 * built-in table of twelve colors. Each COM object obtained is released in a finally block,
 * innermost object first.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// IExcelBridge impl backed by Excel's COM interop through late-bound (dynamic) calls.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Returns null only when the COM path yields nothing and the index is outside the fallback
        /// table's keys 1 to 12.
        /// </summary>
        private string ResolveThemeColor(int themeColorIndex, double tintAndShade)
        {
            dynamic activeWorkbook = null;
            dynamic theme = null;
            dynamic palette = null;
            dynamic rgbColor = null;
            try
            {
                activeWorkbook = App.ActiveWorkbook;
                if (activeWorkbook != null)
                {
                    theme = activeWorkbook.Theme;
                    palette = theme.ThemeColorScheme;
                    // The first four theme values are mapped to swapped scheme positions; other
                    // values pass through unchanged.
                    rgbColor = palette.Colors(ThemeColorToSchemeIndex(themeColorIndex));

                    // RGB packs red in the low byte and blue in the third byte, e.g. 0xC47244
                    // gives red 68, green 114, blue 196, which prints as "#4472C4".
                    int bgr = (int)rgbColor.RGB;
                    int red = bgr & 255;
                    int green = (bgr >> 8) & 255;
                    int blue = (bgr >> 16) & 255;

                    // Tints within ±0.001 are treated as zero here; the fallback path always calls
                    // ApplyTint, which leaves a channel unchanged at exactly zero.
                    if (Math.Abs(tintAndShade) > 0.001)
                    {
                        red = ApplyTint(red, tintAndShade);
                        green = ApplyTint(green, tintAndShade);
                        blue = ApplyTint(blue, tintAndShade);
                    }

                    return string.Format("#{0:X2}{1:X2}{2:X2}", red, green, blue);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ComCleanup.Release(rgbColor);
                ComCleanup.Release(palette);
                ComCleanup.Release(theme);
                ComCleanup.Release(activeWorkbook);
            }

            // Reached when there is no active workbook or any COM step above threw.
            var defaults = new Dictionary<int, (int Red, int Green, int Blue)>
            {
                [1] = (255, 255, 255),
                [2] = (0, 0, 0),
                [3] = (231, 230, 230),
                [4] = (68, 84, 106),
                [5] = (68, 114, 196),
                [6] = (237, 125, 49),
                [7] = (165, 165, 165),
                [8] = (255, 192, 0),
                [9] = (91, 155, 213),
                [10] = (112, 173, 71),
                [11] = (5, 99, 193),
                [12] = (149, 79, 114)
            };

            if (defaults.TryGetValue(themeColorIndex, out var color))
            {
                int red = ApplyTint(color.Red, tintAndShade);
                int green = ApplyTint(color.Green, tintAndShade);
                int blue = ApplyTint(color.Blue, tintAndShade);
                return string.Format("#{0:X2}{1:X2}{2:X2}", red, green, blue);
            }

            return null;
        }

        private static int ThemeColorToSchemeIndex(int themeColor)
        {
            switch (themeColor)
            {
                case (int)Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorDark1: return 2;
                case (int)Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorLight1: return 1;
                case (int)Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorDark2: return 4;
                case (int)Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorLight2: return 3;
                default: return themeColor;
            }
        }

        /// <summary>
        /// A positive value moves the channel toward 255 by that fraction of the remaining gap; a
        /// negative value scales it toward 0.
        /// </summary>
        private static int ApplyTint(int channel, double tintAndShade)
        {
            double adjusted;
            if (tintAndShade > 0)
            {
                // E.g. channel 68 with tint 0.4 gives 68 + 187 × 0.4 = 142.8, rounded to 143.
                adjusted = channel + (255 - channel) * tintAndShade;
            }
            else
            {
                // E.g. channel 68 with shade -0.25 gives 68 × 0.75 = 51.
                adjusted = channel * (1 + tintAndShade);
            }

            // The clamp keeps out-of-range tint values, beyond ±1, inside 0 to 255.
            return Math.Max(0, Math.Min(255, (int)Math.Round(adjusted)));
        }


        /// <summary>
        /// Returns true for the first open workbook whose name matches, ignoring case; the
        /// Workbooks collection is indexed from 1.
        /// </summary>
        public bool ActivateWorkbook(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename)) return false;

            dynamic workbooksObj = null;
            try
            {
                workbooksObj = App.Workbooks;
                int workbookCount = (int)workbooksObj.Count;

                for (int workbookIndex = 1; workbookIndex <= workbookCount; workbookIndex++)
                {
                    dynamic wb = null;
                    // A workbook whose name cannot be read is skipped, and the loop goes on to the
                    // next one.
                    try
                    {
                        wb = workbooksObj[workbookIndex];
                        string name = (string)wb.Name;

                        if (string.Equals(name, filename, StringComparison.OrdinalIgnoreCase))
                        {
                            wb.Activate();
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                    finally
                    {
                        // Runs on every iteration, including the matching one after Activate and
                        // before the return takes effect.
                        ComCleanup.Release(wb);
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                ComCleanup.Release(workbooksObj);
            }
        }
    }
}
