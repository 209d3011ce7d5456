/*
 * Reads conditional-format details from dynamic Excel COM objects and turns them into readable
 * strings: colours become hex or theme-resolved values, and numeric type codes become names. It
 * also reports whether the active workbook's structure is protected. Password checks go through a
 * temporary saved copy, which ProtectionHashVerifier inspects and which is released afterwards.
 * IsWorkbookProtectedWithPassword calls the structure check first and runs the copy-based
 * verification only when that check passes.
 */
using System;
using System.Globalization;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Prefers the explicit Color value and falls back to ThemeColor plus TintAndShade,
        /// returning null when neither gives a colour. An explicit value of 0 (black) counts as
        /// absent and falls through to the theme path.
        /// </summary>
        private string ReadColor(dynamic colorOwner)
        {
            object rgb = colorOwner.Color;
            long rgbLong = rgb == null || rgb == DBNull.Value ? 0L : Convert.ToInt64(rgb);

            if (rgbLong != 0)
            {
                // Only the low 24 bits are kept, so 0x01FF8000 is passed on as 0xFF8000.
                return ColorToHex((int)(rgbLong & 0xFFFFFF));
            }

            try
            {
                int themeColor = Convert.ToInt32(colorOwner.ThemeColor);
                double tint = 0.0;
                // When TintAndShade cannot be read, the tint stays 0.0 and the theme colour is
                // resolved untinted.
                try { tint = Convert.ToDouble(colorOwner.TintAndShade); } catch { /* tint missing on some types */ }

                // A theme index of 0 or below, or any exception while reading the theme, ends at
                // the null return below.
                if (themeColor > 0)
                {
                    return ResolveThemeColor(themeColor, tint);
                }
            }
            catch { /* no theme colour — do not present RGB 0,0,0 as the conditional format colour */ }

            return null;
        }

        /// <summary>
        /// A null code gives null, and codes outside 0–5 are returned as invariant digits, so 7
        /// becomes "7".
        /// </summary>
        private static string MapConditionValueType(int? type)
        {
            if (!type.HasValue) return null;

            switch (type.Value)
            {
                case 0: return "Number";
                case 1: return "LowestValue";
                case 2: return "HighestValue";
                case 3: return "Percent";
                case 4: return "Formula";
                case 5: return "Percentile";
                default: return type.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Codes 1–20 map to fixed set names and -1 maps to "CustomSet". Anything else is echoed as
        /// digits, for example 21 becomes "21".
        /// </summary>
        private static string MapIconSet(int? id)
        {
            if (!id.HasValue) return null;

            switch (id.Value)
            {
                case 1: return "3Arrows";
                case 2: return "3ArrowsGray";
                case 3: return "3Flags";
                case 4: return "3TrafficLights1";
                case 5: return "3TrafficLights2";
                case 6: return "3Signs";
                case 7: return "3Symbols";
                case 8: return "3Symbols2";
                case 9: return "4Arrows";
                case 10: return "4ArrowsGray";
                case 11: return "4RedToBlack";
                case 12: return "4CRV";
                case 13: return "4TrafficLights";
                case 14: return "5Arrows";
                case 15: return "5ArrowsGray";
                case 16: return "5CRV";
                case 17: return "5Quarters";
                case 18: return "3Stars";
                case 19: return "3Triangles";
                case 20: return "5Boxes";
                case -1: return "CustomSet";
                default: return id.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Any exception while reading Type yields "Unknown" rather than propagating.
        /// </summary>
        private static string GetFormatConditionTypeName(dynamic fc)
        {
            try
            {
                int type = (int)fc.Type;
                switch (type)
                {
                    case 1: return "CellValue";
                    case 2: return "Expression";
                    case 3: return "ColorScale";
                    case 4: return "DataBar";
                    case 5:
                    {
                        // Case 5 combines two properties into one name. For example, TopBottom 1
                        // with Percent true gives "Top10Percent", and TopBottom 0 with Percent
                        // false gives "Bottom10". If either value is missing, the result is
                        // "Top10Unknown".
                        int? tb = TryInt(() => (int)fc.TopBottom);
                        bool? pct = TryBool(() => (bool)fc.Percent);
                        if (!tb.HasValue || !pct.HasValue) return "Top10Unknown";
                        string baseName = tb.Value == 0 ? "Bottom10" : "Top10";
                        return pct.Value ? baseName + "Percent" : baseName;
                    }
                    case 6: return "IconSet";
                    case 8: return "UniqueOrDuplicateValues";
                    case 9: return "TextString";
                    case 10: return "BlanksCondition";
                    case 11: return "TimePeriod";
                    case 12: return "AboveAverage";
                    case 13: return "NoBlanksCondition";
                    case 16: return "ErrorsCondition";
                    case 17: return "NoErrorsCondition";
                    default: return type.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Only the CellIs/CellValue pair in either order counts, ignoring case. Identical strings
        /// such as "CellValue" and "CellValue" return false, as does any null or empty input.
        /// </summary>
        private static bool CfTypesEquivalent(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            var ua = a.ToUpperInvariant();
            var ub = b.ToUpperInvariant();
            return (ua == "CELLIS" && ub == "CELLVALUE") || (ua == "CELLVALUE" && ub == "CELLIS");
        }

        // ------------------------------------------------------------
        // IsWorkbookProtected — structure protection flag (no file IO)
        // ------------------------------------------------------------
        public bool IsWorkbookProtected()
        {
            // Declared outside the try so the finally block can release whatever was obtained,
            // even if reading ProtectStructure throws.
            dynamic workbook = null;
            try
            {
                workbook = App.ActiveWorkbook;
                // No active workbook gives false, and any COM failure is caught below and also
                // reported as false.
                return workbook != null && (bool)workbook.ProtectStructure;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                ComCleanup.Release(workbook);
            }
        }

        /// <summary>
        /// Whether protection is present AND the candidate's password is the correct verifier's password
        /// (same hash/salt/spin check a real Unlock would perform). No COM-side Unprotect is performed.
        /// </summary>
        public bool IsWorkbookProtectedWithPassword(string password)
        {
            // Skips the temporary copy entirely when the structure is not protected.
            if (!IsWorkbookProtected()) return false;

            var check = VerifyProtectionPassword(ProtectionScope.Workbook, null, null, null, password);
            // HasPassword and PasswordMatches are nullable, so both must be exactly true; an
            // unknown value counts as no match.
            if (check == null || !check.VerificationRan) return false;
            return check.HasPassword == true && check.PasswordMatches == true;
        }

        /// <summary>
        /// Checks, on a temporary copy of the workbook, whether the requested scope carries a protection
        /// hash/salt/spin verifier and whether the candidate's password matches it. The temporary copy is
        /// released afterwards.
        /// </summary>
        public ProtectionPasswordCheck VerifyProtectionPassword(ProtectionScope scope, string worksheet,
            string allowEditRangeTitle, string allowEditRangeAddress, string password)
        {
            string copyFailure;
            // A null path means the save failed, and copyFailure holds the reason that is placed
            // in Detail.
            string copyPath = SaveTemporaryCopy(out copyFailure);
            if (copyPath == null)
            {
                return new ProtectionPasswordCheck
                {
                    VerificationRan = false,
                    Detail = "Could not save a temporary copy of the workbook to verify the password (" + copyFailure + ")."
                };
            }

            try
            {
                // The verifier reads the saved copy on disk, not the live workbook, so nothing is
                // unprotected in the session.
                return ProtectionHashVerifier.Verify(copyPath, scope, worksheet, allowEditRangeTitle, allowEditRangeAddress, password);
            }
            catch (Exception ex)
            {
                return new ProtectionPasswordCheck
                {
                    VerificationRan = false,
                    Detail = "Password verification failed: " + ex.Message
                };
            }
            finally
            {
                // Runs after either return path, so the copy is released both on success and when
                // verification throws.
                ReleaseTemporaryCopy(copyPath);
            }
        }
    }
}
