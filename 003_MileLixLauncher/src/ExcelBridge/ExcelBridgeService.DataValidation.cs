/*
 * Reads the data-validation rule on a worksheet range through Excel Interop and turns it into a
 * DataValidationInfo made of readable strings. GetRange resolves the range and hands back the
 * worksheet and workbook through out parameters so they can be released later. Each property of
 * the Validation object is read late-bound with InvokeMember, wrapped in the TryBool, TryInt and
 * TryString helpers. Numeric Excel codes are mapped to names, and codes that are not known keep
 * their number as text. Any exception from the outer block yields null, and the finally block
 * releases the four COM objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using MileLix.Contracts;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// IExcelBridge — реальное подключение Excel Interop.
    /// Поток STA: все методы вызываются с UI-потока (web-message handler).
    /// Все COM-объекты освобождаются в finally.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        // ===== Workbook/Sheet/Range =====

        public DataValidationInfo GetDataValidation(string worksheet, string range)
        {
            // These are declared outside the try so that finally can release them even when
            // GetRange or a later read throws; ws and workbook are set only through GetRange's out
            // parameters.
            dynamic targetRange = null;
            object validationObj = null;
            object ws = null;
            object workbook = null;
            try
            {
                targetRange = GetRange(worksheet, range, out ws, out workbook);
                // The finally block still runs on this early return, so ws and workbook are
                // released if GetRange set them.
                if (targetRange == null) return null;

                validationObj = targetRange.Validation;
                int type;
                // A return from the catch also passes through finally, so the Validation object
                // and the range are released on the no-rule path too.
                try { type = (int)validationObj.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, validationObj, null); }
                catch { return null; } // ячейка без правила — нормальный случай

                var info = new DataValidationInfo
                {
                    IgnoreBlank = TryBool(() => (bool)validationObj.GetType().InvokeMember("IgnoreBlank", System.Reflection.BindingFlags.GetProperty, null, validationObj, null)),
                    InCellDropdown = TryBool(() => (bool)validationObj.GetType().InvokeMember("InCellDropdown", System.Reflection.BindingFlags.GetProperty, null, validationObj, null))
                };

                // имена из enum XlDVType
                switch (type)
                {
                    case 0: info.Type = "InputOnly"; break;
                    case 1: info.Type = "WholeNumber"; break;
                    case 2: info.Type = "Decimal"; break;
                    case 3: info.Type = "List"; break;
                    case 4: info.Type = "Date"; break;
                    case 5: info.Type = "Time"; break;
                    case 6: info.Type = "TextLength"; break;
                    case 7: info.Type = "Custom"; break;
                    // Codes outside 0 to 7 keep their number as text; for example, type 9 becomes
                    // "9". Invariant formatting keeps the output independent of the UI culture.
                    default: info.Type = type.ToString(CultureInfo.InvariantCulture); break;
                }

                // оператор не читается для InputOnly/List/Custom
                if (type != 0 && type != 3 && type != 7)
                {
                    // TryInt returns a nullable int, and GetValueOrDefault(-1) sends a null result
                    // to the default branch, which leaves Operator null. For types 0, 3 and 7 this
                    // whole block is skipped, so Operator keeps its initial value.
                    var op = TryInt(() => (int)validationObj.GetType().InvokeMember("Operator", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                    switch (op.GetValueOrDefault(-1))
                    {
                        case 1: info.Operator = "Between"; break;
                        case 2: info.Operator = "NotBetween"; break;
                        case 3: info.Operator = "Equal"; break;
                        case 4: info.Operator = "NotEqual"; break;
                        case 5: info.Operator = "GreaterThan"; break;
                        case 6: info.Operator = "LessThan"; break;
                        case 7: info.Operator = "GreaterThanOrEqual"; break;
                        case 8: info.Operator = "LessThanOrEqual"; break;
                        default: info.Operator = null; break;
                    }
                }

                // Formula1 and Formula2 are read for every rule type, whether or not the type uses
                // them.
                info.Formula1 = TryString(() => (string)validationObj.GetType().InvokeMember("Formula1", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                info.Formula2 = TryString(() => (string)validationObj.GetType().InvokeMember("Formula2", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                info.InputTitle = TryString(() => (string)validationObj.GetType().InvokeMember("InputTitle", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                info.InputMessage = TryString(() => (string)validationObj.GetType().InvokeMember("InputMessage", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                info.ErrorTitle = TryString(() => (string)validationObj.GetType().InvokeMember("ErrorTitle", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                info.ErrorMessage = TryString(() => (string)validationObj.GetType().InvokeMember("ErrorMessage", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));

                var alertStyle = TryInt(() => (int)validationObj.GetType().InvokeMember("AlertStyle", System.Reflection.BindingFlags.GetProperty, null, validationObj, null));
                // A null AlertStyle becomes -1 and maps to null, so the default branch only runs
                // when alertStyle has a value and .Value does not throw there; an unknown code
                // such as 4 becomes "4".
                switch (alertStyle.GetValueOrDefault(-1))
                {
                    case 1: info.ErrorStyle = "Stop"; break;
                    case 2: info.ErrorStyle = "Warning"; break;
                    case 3: info.ErrorStyle = "Information"; break;
                    case -1: info.ErrorStyle = null; break;
                    default: info.ErrorStyle = alertStyle.Value.ToString(CultureInfo.InvariantCulture); break;
                }

                return info;
            }
            catch (Exception) { return null; }
            finally
            {
                // Objects are released from child to parent: validation, range, sheet, then
                // workbook.
                ComCleanup.Release(validationObj);
                ComCleanup.Release(targetRange);
                ComCleanup.Release(ws);
                ComCleanup.Release(workbook);
            }
        }
    }
}
