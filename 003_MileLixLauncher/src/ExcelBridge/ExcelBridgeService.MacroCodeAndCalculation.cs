/*
 * Reads facts about the attempt workbook and its Excel instance through COM: the source of a named
 * VBA procedure across the project's components, the workbook's ReadOnlyRecommended setting, and
 * the application's calculation mode. The workbook methods get the workbook from
 * GetProjectWorkbook. They report failures in the returned info's Error field rather than
 * throwing, and release each COM object they took in finally blocks. GetCalculationMode returns
 * "Unknown" when Excel cannot be read. GetReadOnlyRecommended also reads the setting from the XML
 * of a saved temporary copy unless COM reports true.
 */
using System;
using System.Globalization;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using MileLix.ExamEngine.Scoring;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// COM bridge to a running Excel instance.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// GetMacroCode returns the exact source of the named Sub/Function from the
        /// attempt workbook's VBA project. It never returns a placeholder.
        /// </summary>
        public MacroCodeInfo GetMacroCode(string macroName)
        {
            // The info object collects every module name, each match, each unreadable module and
            // the first error message seen.
            MacroCodeInfo info = new MacroCodeInfo();
            // These are declared before the try so the outer finally can release whatever was
            // obtained, even after an early return or an exception.
            dynamic workbook = null;
            dynamic project = null;
            dynamic components = null;
            try
            {
                workbook = GetProjectWorkbook();
                if (workbook == null)
                {
                    info.Error = ProjectWorkbookMissing();
                    return info;
                }
                project = workbook.VBProject;
                if (project == null)
                {
                    info.Error = "the workbook has no VBA project object";
                    return info;
                }
                components = project.VBComponents;

                int count = (int)components.Count;
                // VBComponents is indexed from 1, so the loop runs from 1 through Count inclusive.
                for (int ci = 1; ci <= count; ci++)
                {
                    dynamic component = null;
                    dynamic module = null;
                    // A fallback name such as "component 3" keeps a component reportable when Item
                    // or Name fails.
                    string moduleName = string.Format("component {0}", ci);
                    try
                    {
                        component = components.Item(ci);
                        moduleName = TryString(() => (string)component.Name) ?? moduleName;
                        info.ModuleNames.Add(moduleName);
                        // A failed Type read is tolerated and yields null, which MapComponentType
                        // turns into a null ModuleType.
                        int? rawType = TryInt(() => (int)component.Type);

                        module = component.CodeModule;
                        int lines = (int)module.CountOfLines;
                        // Modules with no lines are skipped, but their names are already in
                        // ModuleNames.
                        if (lines <= 0)
                        {
                            continue;
                        }
                        string text = (string)module.Lines[1, lines];
                        string procedure = VbaSourceText.ExtractProcedure(text, macroName);
                        if (procedure != null)
                        {
                            // Every module holding a matching procedure is recorded, so a name
                            // defined in two modules gives two matches.
                            info.Matches.Add(new MacroProcedureCode
                            {
                                ModuleName = moduleName,
                                ModuleType = MapComponentType(rawType),
                                Code = procedure
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing component does not stop the loop, and only the first failure's
                        // message is kept in Error.
                        info.UnreadableModules.Add(moduleName);
                        if (info.Error == null)
                        {
                            info.Error = moduleName + ": " + ex.Message;
                        }
                    }
                    finally
                    {
                        // Releasing inside the loop's finally covers the continue path and
                        // exceptions as well.
                        ComCleanup.Release(module);
                        ComCleanup.Release(component);
                    }
                }
                // This is set even when some modules were unreadable, because the component list
                // itself was enumerated.
                info.ProjectReadable = true;

                // The first match in component order fills the top-level ModuleName and Code.
                if (info.Matches.Count > 0)
                {
                    info.Found = true;
                    info.ModuleName = info.Matches[0].ModuleName;
                    info.Code = info.Matches[0].Code;
                }
                return info;
            }
            catch (Exception ex)
            {
                info.ProjectReadable = false;
                info.Error = ex.Message;
                return info;
            }
            finally
            {
                ComCleanup.Release(components);
                ComCleanup.Release(project);
                ComCleanup.Release(workbook);
            }
        }

        /// <summary>
        /// VBA component Type values. See
        /// https://learn.microsoft.com/en-us/office/vba/api/microsoft_vbide.vbcomptype
        /// </summary>
        private static string MapComponentType(int? type)
        {
            // Null arrives when the component's Type could not be read.
            if (type == null)
            {
                return null;
            }
            switch (type.Value)
            {
                case 1:
                    return "StandardModule";
                case 2:
                    return "ClassModule";
                case 3:
                    return "UserForm";
                case 11:
                    return "ActiveXDesigner";
                case 100:
                    return "Document";
                default:
                    // Unlisted values come back as invariant digits, so 7 gives "7".
                    return type.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public ReadOnlyRecommendedInfo GetReadOnlyRecommended()
        {
            ReadOnlyRecommendedInfo info = new ReadOnlyRecommendedInfo();
            dynamic workbook = null;
            try
            {
                workbook = GetProjectWorkbook();
                if (workbook == null)
                {
                    info.Error = ProjectWorkbookMissing();
                    return info;
                }
                try
                {
                    // A failed COM read is recorded but does not return, so the saved-copy check
                    // still runs.
                    info.ComValue = (bool)workbook.ReadOnlyRecommended;
                }
                catch (Exception ex)
                {
                    info.Error = "Workbook.ReadOnlyRecommended: " + ex.Message;
                }
            }
            catch (Exception ex)
            {
                // This outer catch returns at once, so it ends the method when GetProjectWorkbook
                // throws.
                info.Error = ex.Message;
                return info;
            }
            finally
            {
                ComCleanup.Release(workbook);
            }

            // Only a definite true from COM ends here; false or an unread value goes on to the
            // saved copy.
            if (info.ComValue == true)
            {
                return info;
            }
            string copyError;
            // On failure this returns null and sets copyError.
            string tempPath = SaveTemporaryCopy(out copyError);
            if (tempPath == null)
            {
                // Messages are joined with "; " so an earlier COM error survives, giving
                // "Workbook.ReadOnlyRecommended: A; saved copy: B".
                info.Error = (info.Error == null ? string.Empty : info.Error + "; ") + "saved copy: " + copyError;
                return info;
            }
            try
            {
                info.SavedCopyValue = WorkbookXmlReader.ReadReadOnlyRecommended(tempPath);
            }
            catch (Exception ex)
            {
                info.Error = (info.Error == null ? string.Empty : info.Error + "; ") + "saved copy: " + ex.Message;
            }
            finally
            {
                // The temporary copy is released whether or not reading its XML succeeded.
                ReleaseTemporaryCopy(tempPath);
            }
            return info;
        }

        public string GetCalculationMode()
        {
            try
            {
                int mode = (int)App.Calculation;
                // The raw int is compared with the XlCalculation enum values cast to int.
                switch (mode)
                {
                    case (int)Excel.XlCalculation.xlCalculationAutomatic:
                        return "Automatic";
                    case (int)Excel.XlCalculation.xlCalculationSemiautomatic:
                        return "Semiautomatic";
                    case (int)Excel.XlCalculation.xlCalculationManual:
                        return "Manual";
                    default:
                        return mode.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // Any COM failure reading Calculation is reported as "Unknown" instead of
                // throwing.
                return "Unknown";
            }
        }
    }
}
