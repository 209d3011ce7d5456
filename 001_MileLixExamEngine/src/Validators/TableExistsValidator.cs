/*
 * Grades whether a table or PivotTable exists on a worksheet, then optionally scores extra
 * properties of a regular table. expected.isPivotTable switches to a PivotTable lookup that passes
 * or fails on existence alone. For a table, the name is matched first. Then column names, row
 * count, header row, total row and a query-load origin each add one check when configured, and
 * each check adds one evidence sentence. The counts decide the result: Pass, a proportional
 * Partial when AllowPartialCredit is set and at least one check passed, or Fail. Any exception is
 * caught and reported as a Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies that an Excel table exists on a worksheet and optionally checks its structure.
    /// Tables in Excel are defined by name, column headers, range, and optional filters/sorts.
    /// </summary>
    public class TableExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.TableExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            if (excel == null) throw new ArgumentNullException("excel");
            if (rule == null) throw new ArgumentNullException("rule");

            string worksheet = rule.Target.Worksheet;
            // A null tableName is passed to the lookups as it is and shown as "(any)" in messages.
            string tableName = rule.Target.TableName;

            try
            {
                bool isPivotTable = GetAdditionalBool(rule.Expected, "isPivotTable", false);
                bool fromQuery = false;
                // fromQuery is accepted only as true. False or an unparsable value is a
                // configuration error, and so is combining it with isPivotTable. Both checks run
                // before the workbook is touched.
                if (HasAdditional(rule.Expected, "fromQuery"))
                {
                    if (GetAdditionalNullableBool(rule.Expected, "fromQuery") != true)
                    {
                        return Misconfigured(rule, "expected.fromQuery must be true (leave it out otherwise).",
                            "Expected fromQuery: true.");
                    }

                    if (isPivotTable)
                    {
                        return Misconfigured(rule, "expected.fromQuery applies to Excel tables, not to a PivotTable (isPivotTable).",
                            "Expected a table check.");
                    }

                    fromQuery = true;
                }

                // A PivotTable is judged on existence only; columnNames, rowCount and the other
                // table properties are not checked for it.
                if (isPivotTable)
                {
                    PivotTableInfo pivotInfo = excel.GetPivotTableInfo(worksheet, tableName);
                    if (pivotInfo != null)
                    {
                        return Pass(rule, "PivotTable '" + pivotInfo.Name + "' exists on '" + worksheet + "'.");
                    }

                    return Fail(rule, "PivotTable '" + (tableName ?? "(any)") + "' not found on '" + worksheet + "'.",
                        "Expected PivotTable '" + tableName + "' to exist.");
                }

                TableInfo tableInfo = excel.GetTableInfo(worksheet, tableName);
                if (tableInfo == null)
                {
                    return Fail(rule, "Table '" + (tableName ?? "(any)") + "' not found on worksheet '" + worksheet + "'.",
                        "Expected table '" + tableName + "' to exist.");
                }

                // Fails if the lookup returned a table under another name. The comparison ignores
                // case, so 'Sales' matches 'SALES'.
                if (!string.IsNullOrEmpty(tableName) &&
                    !string.Equals(tableInfo.Name, tableName, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail(rule, "Table name is '" + tableInfo.Name + "'.", "Expected table named '" + tableName + "'.");
                }

                // total counts the configured checks and passed counts those that held. The
                // existence line is evidence only and adds to neither.
                int total = 0, passed = 0;
                var evidence = new List<string>();
                evidence.Add("Table '" + tableInfo.Name + "' exists.");

                List<string> columnNames = GetAdditionalStringList(rule.Expected, "columnNames");
                if (columnNames != null && columnNames.Count > 0)
                {
                    total++;
                    // Counts must match, and every expected name must occur somewhere among the
                    // actual names, ignoring case. Order is not checked, so [B, A] matches [A, B].
                    if (tableInfo.ColumnNames != null &&
                        columnNames.Count == tableInfo.ColumnNames.Count &&
                        columnNames.All(ec => tableInfo.ColumnNames.Any(ac => string.Equals(ac, ec, StringComparison.OrdinalIgnoreCase))))
                    {
                        passed++;
                        evidence.Add("Column names match.");
                    }
                    else
                    {
                        string actual = tableInfo.ColumnNames != null ? string.Join(", ", tableInfo.ColumnNames) : "(none)";
                        evidence.Add("Columns [" + actual + "] do not match expected [" + string.Join(", ", columnNames) + "].");
                    }
                }

                // rowCount is read as text. A value that does not parse as an int adds no check at
                // all, instead of failing.
                string rowCountStr = GetAdditionalString(rule.Expected, "rowCount", null);
                if (!string.IsNullOrEmpty(rowCountStr))
                {
                    int expectedRows;
                    if (int.TryParse(rowCountStr, out expectedRows))
                    {
                        total++;
                        if (tableInfo.RowCount == expectedRows)
                        {
                            passed++;
                            evidence.Add(string.Format("Row count {0} matches.", tableInfo.RowCount));
                        }
                        else
                        {
                            evidence.Add(string.Format("Row count {0}, expected {1}.", tableInfo.RowCount, expectedRows));
                        }
                    }
                }

                // bool.TryParse accepts "true" or "false" in any case; any other text adds no
                // check. hasTotalRow below follows the same rule.
                string hasHeaderRowStr = GetAdditionalString(rule.Expected, "hasHeaderRow", null);
                if (hasHeaderRowStr != null)
                {
                    bool expectedHeaderRow;
                    if (bool.TryParse(hasHeaderRowStr, out expectedHeaderRow))
                    {
                        total++;
                        if (tableInfo.HasHeaderRow == expectedHeaderRow)
                        {
                            passed++;
                            evidence.Add(string.Format("HasHeaderRow={0} matches.", tableInfo.HasHeaderRow));
                        }
                        else
                        {
                            evidence.Add(string.Format("HasHeaderRow={0}, expected {1}.", tableInfo.HasHeaderRow, expectedHeaderRow));
                        }
                    }
                }

                string hasTotalRowStr = GetAdditionalString(rule.Expected, "hasTotalRow", null);
                if (hasTotalRowStr != null)
                {
                    bool expectedTotalRow;
                    if (bool.TryParse(hasTotalRowStr, out expectedTotalRow))
                    {
                        total++;
                        if (tableInfo.HasTotalRow == expectedTotalRow)
                        {
                            passed++;
                            evidence.Add(string.Format("HasTotalRow={0} matches.", tableInfo.HasTotalRow));
                        }
                        else
                        {
                            evidence.Add(string.Format("HasTotalRow={0}, expected {1}.", tableInfo.HasTotalRow, expectedTotalRow));
                        }
                    }
                }

                // The query check reads the workbook's table definitions, where the table type and
                // its connection fields are taken from. total is raised first, so every outcome
                // short of an unreadable workbook counts toward the score.
                if (fromQuery)
                {
                    total++;
                    string criterion = "Expected table '" + tableInfo.Name + "' to be loaded from a query (Data > From Text/CSV > Load).";
                    List<TableDefinitionInfo> definitions;
                    try
                    {
                        definitions = excel.GetTableDefinitions();
                    }
                    catch (Exception ex)
                    {
                        return CouldNotRead(rule, "the tables of the saved workbook (" + ex.Message + ")", criterion);
                    }

                    if (definitions == null)
                    {
                        return CouldNotRead(rule, "the tables of the saved workbook (no saved copy of the workbook could be read)",
                            criterion);
                    }

                    // Prefers a definition with the same name on the target worksheet. It falls
                    // back to the first one with that name on any sheet.
                    TableDefinitionInfo definition = definitions.FirstOrDefault(t =>
                        string.Equals(t.Name, tableInfo.Name, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(t.Worksheet, worksheet, StringComparison.OrdinalIgnoreCase))
                        ?? definitions.FirstOrDefault(t => string.Equals(t.Name, tableInfo.Name, StringComparison.OrdinalIgnoreCase));

                    if (definition == null)
                    {
                        // A missing definition counts as a failed check, not as unreadable.
                        evidence.Add("Table '" + tableInfo.Name + "' is not in the saved copy of the workbook, so how it was made cannot be confirmed.");
                    }
                    else if (string.Equals(definition.TableType, "queryTable", StringComparison.OrdinalIgnoreCase)
                        && definition.QueryTableConnectionId != null && definition.ConnectionName != null)
                    {
                        // Passes only when the type is queryTable and both the queryTable
                        // connection id and the resolved connection name are present.
                        passed++;
                        evidence.Add("Loaded from a query (connection '" + definition.ConnectionName + "').");
                    }
                    else if (!string.Equals(definition.TableType, "queryTable", StringComparison.OrdinalIgnoreCase))
                    {
                        evidence.Add("Table '" + definition.Name + "' was made in the sheet (tableType " + (definition.TableType ?? "worksheet")
                            + ": Insert > Table or Ctrl+T), not loaded from a query (Data > From Text/CSV > Load).");
                    }
                    else
                    {
                        // What remains is a queryTable type with no connection id or no connection
                        // name, and the message says which.
                        evidence.Add("Table '" + definition.Name + "' is marked as a query table, but "
                            + (definition.QueryTableConnectionId == null
                                ? "it has no queryTable part."
                                : "connection " + definition.QueryTableConnectionId + " of its queryTable part is not in the workbook's connections."));
                    }
                }

                string ev = string.Join(" ", evidence);
                // With no property checks configured, existence alone passes.
                if (total == 0)
                    return Pass(rule, ev);

                if (passed == total)
                    return Pass(rule, ev);

                if (passed > 0 && rule.AllowPartialCredit)
                {
                    // Points are scaled by the pass ratio and rounded with Math.Round's default
                    // to-even rule. For 10 points, 2 of 3 gives 6.67, so 7; 1 of 4 gives 2.5, so
                    // 2.
                    int adjusted = (int)Math.Round((double)passed / total * rule.Points);
                    return Partial(rule, adjusted, ev,
                        string.Format("Table exists but {0} property check(s) failed.", total - passed));
                }

                return Fail(rule, ev, string.Format("Expected all table checks to pass ({0}/{1}).", passed, total));
            }
            catch (Exception ex)
            {
                // Any exception during the checks, including one from the bridge calls, becomes a
                // Fail carrying its message.
                return Fail(rule, "Error checking table: " + ex.Message, "Expected table '" + tableName + "' to exist.");
            }
        }
    }
}
