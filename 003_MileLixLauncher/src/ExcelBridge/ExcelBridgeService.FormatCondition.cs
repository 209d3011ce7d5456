/*
 * Reads one Excel conditional formatting rule through COM late binding into a
 * ConditionalFormatInfo for the given range. ReadFormatCondition reads the rule's numeric Type
 * once. It then reads the font and fill colors and, after that, only the properties tied to that
 * type. Each COM sub-object it obtains is passed to ComCleanup.Release in a finally block. A
 * failure in a guarded block is swallowed there, so fields that were already filled stay set.
 */
using System;
using System.Collections.Generic;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : MileLix.Contracts.Interfaces.IExcelBridge
    {
        private MileLix.Contracts.DTOs.ConditionalFormatInfo ReadFormatCondition(object fc, string range)
        {
            // dynamic lets the method read properties on the COM rule object without a typed
            // interop reference; fc itself is never released here, so it stays with the caller.
            dynamic dynFc = fc;
            
            ComTrace("CF rule: Type");
            MileLix.Contracts.DTOs.ConditionalFormatInfo info = new MileLix.Contracts.DTOs.ConditionalFormatInfo();
            info.Range = range;
            info.Type = GetFormatConditionTypeName(fc);
            // If the Type read fails, conditionType falls back to -1, which matches none of the
            // branches below, so only range, type name and colors can be filled.
            int conditionType = TryInt(() => (int)dynFc.Type).GetValueOrDefault(-1);
            ComTrace(string.Format("CF rule: type {0} ({1}): Font",  conditionType,  info.Type));
            // font is declared outside the try so the finally can release whatever was obtained,
            // even when ReadColor throws after the Font read succeeded.
            object font = null;
            try
            {
                font = dynFc.Font;
                info.FontColor = ReadColor(font);
            }
            catch {}
            finally
            {
                ComCleanup.Release(font);
            }
            ComTrace("CF rule: Interior");
            object interior = null;
            try
            {
                interior = dynFc.Interior;
                info.FillColor = ReadColor(interior);
            }
            catch {}
            finally
            {
                ComCleanup.Release(interior);
            }
            ComTrace("CF rule: properties by type");
            // Only type 1 has its operator read; an unreadable operator leaves info.Operator unset
            // instead of failing the rule.
            if (conditionType == 1)
            {
                int? op = TryInt(() => (int)dynFc.Operator);
                if (op.HasValue)
                {
                    info.Operator = MapConditionOperator(op.Value);
                }
            }
            if (conditionType == 1 || conditionType == 2)
            {
                // Both formulas are read as strings for types 1 and 2 only; other types leave
                // Value1 and Value2 unset.
                info.Value1 = TryString(() => (string)dynFc.Formula1);
                info.Value2 = TryString(() => (string)dynFc.Formula2);
            }
            if (conditionType == 5)
            {
                info.Rank = TryInt(() => (int)dynFc.Rank);
                info.Percent = TryBool(() => (bool)dynFc.Percent);
            }
            if (conditionType == 3)
            {
                object cscCollection = null;
                try
                {
                    cscCollection = dynFc.ColorScaleCriteria;
                    // Count is read first because ReadColorScaleColors needs it; if reading Count
                    // throws, neither the count nor the colors are set.
                    int ccount = (int)((dynamic)cscCollection).Count;
                    info.ColorScaleCriteriaCount = ccount;
                    info.ColorScaleColors = ReadColorScaleColors(cscCollection, ccount);
                }
                catch {}
                finally
                {
                    ComCleanup.Release(cscCollection);
                }
            }
            if (conditionType == 4)
            {
                object bar = null;
                try
                {
                    bar = dynFc.BarColor;
                    dynamic dbar = bar;
                    object rgb = dbar.Color;
                    if (rgb != null)
                    {
                        // The color arrives as an object, is widened through Int64, then masked
                        // with 16777215 to keep the low 24 bits before hex formatting; for example
                        // 0x1FF0000 becomes 0xFF0000.
                        info.DataBarColor = ColorToHex((int)((Convert.ToInt64(rgb)) & 16777215L));
                    }
                }
                catch {}
                finally
                {
                    ComCleanup.Release(bar);
                }
            }
            if (conditionType == 9)
            {
                info.Text = TryString(() => (string)dynFc.Text);
                int? txtOp = TryInt(() => (int)dynFc.TextOperator);
                if (txtOp.HasValue)
                {
                    // Codes 0 to 3 get names; any other code is kept as its invariant-culture
                    // number string, so an unknown operator is still reported.
                    switch (txtOp.Value)
                    {
                        case 0: 
                            info.TextOperator = "Contains";
                            break;
                        case 1: 
                            info.TextOperator = "DoesNotContain";
                            break;
                        case 2: 
                            info.TextOperator = "BeginsWith";
                            break;
                        case 3: 
                            info.TextOperator = "EndsWith";
                            break;
                        default: 
                            info.TextOperator = txtOp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
            if (conditionType == 12)
            {
                int? abOp = TryInt(() => (int)dynFc.AboveBelow);
                if (abOp.HasValue)
                {
                    // As with text operators, codes 0 to 5 get names and any other code falls back
                    // to its invariant-culture number string.
                    switch (abOp.Value)
                    {
                        case 0: 
                            info.AboveBelow = "AboveAverage";
                            break;
                        case 1: 
                            info.AboveBelow = "BelowAverage";
                            break;
                        case 2: 
                            info.AboveBelow = "EqualAboveAverage";
                            break;
                        case 3: 
                            info.AboveBelow = "EqualBelowAverage";
                            break;
                        case 4: 
                            info.AboveBelow = "AboveStdDev";
                            break;
                        case 5: 
                            info.AboveBelow = "BelowStdDev";
                            break;
                        default: 
                            info.AboveBelow = abOp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
            if (conditionType == 6)
            {
                object iconSet = null;
                object iconCriteria = null;
                try
                {
                    iconSet = dynFc.IconSet;
                    // A null IconSet skips the type mapping but the criteria are still read.
                    if (!object.ReferenceEquals(iconSet, null))
                    {
                        info.IconSetType = MapIconSet(TryInt(() => (int)((dynamic)iconSet).ID));
                    }
                    iconCriteria = dynFc.IconCriteria;
                    int criteriaCount = (int)((dynamic)iconCriteria).Count;
                    List<MileLix.Contracts.DTOs.IconCriterionInfo> iconList = new List<MileLix.Contracts.DTOs.IconCriterionInfo>();
                    // The loop starts at index 2 and runs to criteriaCount inclusive, so the first
                    // criterion never reaches iconList.
                    for (int index = 2; index <= criteriaCount; index++)
                    {
                        object criterion = null;
                        // This try has no catch. A failure on one criterion still releases it,
                        // then exits the loop to the outer catch, so info.IconCriteria stays
                        // unassigned.
                        try
                        {
                            criterion = ((dynamic)iconCriteria)[index];
                            int? op = TryInt(() => (int)((dynamic)criterion).Operator);
                            int? vType = TryInt(() => (int)((dynamic)criterion).Type);
                            object val = null;
                            try
                            {
                                val = ((dynamic)criterion).Value;
                            }
                            catch {}
                            // Operator code 7 becomes ">=", 5 becomes ">", any other code becomes
                            // its number string, and a missing operator stays null.
                            iconList.Add(new MileLix.Contracts.DTOs.IconCriterionInfo
                            {
                                    Index = index,
                                    Operator = (op.HasValue) ? (((op.GetValueOrDefault() == 7) ? ">=" : ((op.GetValueOrDefault() == 5) ? ">" : (!op.HasValue ? null : op.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture))))) : null,
                                    Value = System.Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture),
                                    ValueType = MapConditionValueType(vType)
                                }
                            );
                        }
                        finally
                        {
                            ComCleanup.Release(criterion);
                        }
                    }
                    info.IconCriteria = iconList;
                }
                catch {}
                finally
                {
                    // Both objects are released on every path, including when Count or a criterion
                    // read throws.
                    ComCleanup.Release(iconCriteria);
                    ComCleanup.Release(iconSet);
                }
            }
            // Failures inside the guarded blocks never reach the caller; info comes back with
            // whatever fields were read.
            return info;
        }

    }
}
