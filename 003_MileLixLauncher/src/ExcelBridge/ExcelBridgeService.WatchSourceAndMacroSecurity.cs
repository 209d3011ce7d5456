/*
 * Gives the launcher four Excel helpers over the shared dynamic App object: reading a watch's
 * Source with a one-time sheet-activation retry, splitting a sheet reference into sheet name and
 * A1 address, finding the macro security level in the current user's registry, and searching VBA
 * modules for a Sub or Function by name. The caller passes the activated flag by reference, so it
 * persists across watch reads. Each COM object these methods obtain is passed to
 * ComCleanup.Release in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using MileLix.Contracts.Interfaces;
using Microsoft.Win32;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        // Reads a watch via the Source property-get. When the first read fails,
        // the target sheet is activated once and the read is retried.
        private object ReadWatchSource(
            object watchObject, object workbookObject, string worksheet,
            int index, ref bool activated)
        {
            dynamic watch = watchObject;
            try
            {
                return watch.Source;
            }
            catch (Exception ex)
            {
                // Activation is tried only while the caller's flag is false, so once any read has
                // activated a sheet, later failures rethrow at once.
                if (!activated)
                {
                    object sheet = null;
                    try
                    {
                        sheet = GetSheet(workbookObject, worksheet);
                        ((dynamic)sheet).Activate();
                        activated = true;

                        // If activating the sheet or this second read throws, the empty catch
                        // below swallows it and the first exception is rethrown instead.
                        object value = watch.Source;
                        LauncherLog.Write($"[Bridge] HasWatch: watch {index}: read with sheet '{worksheet}' active");
                        return value;
                    }
                    catch (Exception) { }
                    finally
                    {
                        ComCleanup.Release(sheet);
                    }
                }

                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace; the
                // plain throw after it is never reached and only lets the method end without
                // returning a value.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        // Parses a reference string into a (worksheet, A1 address) pair.
        private static bool TryParseSheetAddress(string text, out string sheet, out string address)
        {
            sheet = null;
            address = null;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            var value = text.Trim();
            if (value.StartsWith("="))
                value = value.Substring(1);

            // The last '!' is used, and an index of 0 or -1 rejects inputs such as "!A1" or "A1"
            // that name no sheet.
            var bangIndex = value.LastIndexOf('!');
            if (bangIndex <= 0)
                return false;

            sheet = value.Substring(0, bangIndex).Trim();
            // Quoted names are unwrapped and doubled quotes collapsed, so "'Q''s'" becomes "Q's".
            if (sheet.StartsWith("'") && sheet.EndsWith("'") && sheet.Length >= 2)
                sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");

            // A workbook prefix is dropped, so "[Book1.xlsx]Sheet1" yields "Sheet1".
            var bracket = sheet.LastIndexOf(']');
            if (bracket >= 0)
                sheet = sheet.Substring(bracket + 1);

            // Absolute markers are stripped: "='My Sheet'!$B$2:$C$3" gives sheet "My Sheet" and
            // address "B2:C3".
            address = value.Substring(bangIndex + 1).Replace("$", string.Empty).Trim();
            return address.Length > 0;
        }

        public string GetMacroSecurityLevel()
        {
            try
            {
                var version = TryString(() => (string)((dynamic)App).Version);

                // Fallback: try common versions
                var versions = new List<string>();
                // The detected version goes first, then any of the fixed versions not already in
                // the list.
                if (!string.IsNullOrEmpty(version)) versions.Add(version);
                foreach (var v in new[] { "16.0", "15.0", "14.0" })
                    if (!versions.Contains(v)) versions.Add(v);

                foreach (var v in versions)
                {
                    // The policy path is read before the per-user path, so a policy value wins
                    // when both are set.
                    foreach (var keyBase in new[] { "Software\\Policies\\Microsoft\\Office\\", "Software\\Microsoft\\Office\\" })
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(keyBase + v + "\\Excel\\Security"))
                        {
                            var val = key?.GetValue("VBAWarnings");
                            // The value goes through an invariant-culture string before parsing,
                            // so both numeric and string registry values are accepted; an unmapped
                            // number lets the search go on.
                            if (val != null && int.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), out var level))
                            {
                                var mapped = MapVbaWarnings(level);
                                if (mapped != null) return mapped;
                            }
                        }
                    }

                    if (v == version || string.IsNullOrEmpty(version)) break;
                }

                // Returned when no key holds a mappable VBAWarnings value.
                return "DisableWithNotification";
            }
            catch (Exception)
            {
                // Any exception escaping the lookup is reported as "Unknown" rather than as a
                // level.
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns null for numbers outside 1 to 4, so the caller keeps looking instead of
        /// accepting an unknown level.
        /// </summary>
        private static string MapVbaWarnings(int level)
        {
            switch (level)
            {
                case 1: return "EnableAllMacros";
                case 2: return "DisableWithNotification";
                case 3: return "DisableAllExceptDigitallySigned";
                case 4: return "DisableAllWithoutNotification";
                default: return null;
            }
        }

        public bool MacroExists(string macroName)
        {
            dynamic wb = null, project = null, components = null;
            try
            {
                // Check if a workbook is open
                wb = ((dynamic)App).ActiveWorkbook;
                if (wb == null) return false;

                // Check VBProject accessibility
                project = wb.VBProject;
                if (project == null) return false;

                // Check VBComponents accessibility
                components = project.VBComponents;

                var count = (int)components.Count;
                // VBComponents is indexed from 1, so the loop runs from 1 to Count inclusive.
                for (var i = 1; i <= count; i++)
                {
                    dynamic comp = null, module = null;
                    try
                    {
                        comp = components.Item(i);
                        module = comp.CodeModule;
                        var lineCount = (int)module.CountOfLines;
                        if (lineCount > 0)
                        {
                            string text = module.Lines[1, lineCount];
                            // With macroName "Run", the pattern matches "Private Sub Run()" and a
                            // line ending in "Function Run", but not "Sub RunAll", because the
                            // name must be followed by "(" or the end of the line.
                            var pattern = @"^\s*(?:Public\s+|Private\s+|Friend\s+)?(?:Sub|Function)\s+"
                                          + Regex.Escape(macroName) + @"\s*(?:\(|$)";
                            if (Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
                                return true;
                        }
                    }
                    catch
                    {
                        // Skip unreadable components
                    }
                    finally
                    {
                        // The code module is released before the component it came from, once per
                        // component.
                        ComCleanup.Release(module);
                        ComCleanup.Release(comp);
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Any failure here gives false, the same result as a macro that is not found.
                return false;
            }
            finally
            {
                ComCleanup.Release(components);
                ComCleanup.Release(project);
                ComCleanup.Release(wb);
            }
        }
    }
}
