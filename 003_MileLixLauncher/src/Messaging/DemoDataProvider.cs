/*
 * Builds a fixed demo exam from anonymous objects: five projects of five tasks each, an exam
 * wrapper around them, and a new session that tracks progress through them. MakeTask gives every
 * task the same shape, with one mock validator and a solution block. GetProjects assembles the
 * projects, GetExam adds scoring and domain weights, and CreateSession walks a fresh GetProjects
 * result to build one status entry per task. No state is shared between calls, and each method
 * builds new objects every time, so the methods can be called in any order.
 */
using MileLix.ExamEngine.Ooxml;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MileLix.Launcher.Messaging
{
    internal static class DemoDataProvider
    {
        /// <summary>
        /// Derives the title from the instruction. An instruction longer than 60 characters is cut
        /// to its first 57 characters plus "..." so the title is exactly 60 characters; one of
        /// exactly 60 characters stays whole. A null instruction throws at Length, and null
        /// solutionSteps throws at its Length check.
        /// </summary>
        private static object MakeTask(string id, int num, string instruction, string domain,
            string difficulty, int points, string[] solutionSteps, string formulaAnswer = null)
        {
            // Every task gets exactly one validator, with id "<task id>-v1" (for example
            // "e1-p1-t1-v1"), type MockValidator, empty expected and source objects and the task's
            // full points. The solution summary is the first step, or "" when the steps array is
            // empty. formulaAnswer stays null for tasks that pass no formula.
            return new
            {
                id,
                num,
                title = instruction.Length > 60 ? instruction.Substring(0, 57) + "..." : instruction,
                instruction,
                domain,
                points,
                difficulty,
                validators = new[]
                {
                    new { id = id + "-v1", type = "MockValidator", expected = new { }, source = new { }, points, toRefRun = false, message = instruction }
                },
                solution = new { summary = solutionSteps.Length > 0 ? solutionSteps[0] : "", steps = solutionSteps, formulaAnswer }
            };
        }

        /// <summary>
        /// Returns five projects numbered 1 to 5, each with five tasks whose ids follow
        /// "e1-p&lt;project&gt;-t&lt;task&gt;". Task points add up to 100 in every project; project
        /// 1, for example, gives 20+15+20+15+30. The five projects therefore carry 500 points in
        /// all. Each task's domain string is one of the four objective domain ids that GetExam
        /// lists.
        /// </summary>
        public static object[] GetProjects()
        {
            // A new array and new task objects are built on every call, so callers can change the
            // result without affecting later calls.
            return new object[]
            {
                new
                {
                    // Only tasks whose answer is a single cell formula pass the last MakeTask
                    // argument; steps-only tasks such as formatting or dialog settings leave
                    // formulaAnswer null.
                    id = "e1-jellybeans", num = 1, title = "Jelly Beans", description = "You work for a candy company that tracks jelly bean sales, inventory, and regional distribution. The workbook needs formulas, conditional formatting, and data validation.",
                    tasks = new object[]
                    {
                        MakeTask("e1-p1-t1", 1, "On the Sales worksheet, create a VLOOKUP formula in cell E4 that looks up the flavor in cell A4 from the Inventory table on the Inventory worksheet and returns the unit price from the third column.", "CreateAdvancedFormulasAndMacros", "Medium", 20, new[] { "Click cell E4", "Type: =VLOOKUP(A4,Inventory!A:C,3,FALSE)", "Press Enter" }, "=VLOOKUP(A4,Inventory!A:C,3,FALSE)"),
                        MakeTask("e1-p1-t2", 2, "Apply conditional formatting to the range D4:D20 on the Sales worksheet. Format cells with values greater than 500 with a light green fill color.", "ManageAndFormatData", "Easy", 15, new[] { "Select range D4:D20", "Home tab > Conditional Formatting > Highlight Cells Rules > Greater Than", "Enter 500", "Select Green Fill", "Click OK" }),
                        MakeTask("e1-p1-t3", 3, "On the Inventory worksheet, add data validation to the range C2:C25 to allow only whole numbers between 0 and 10000.", "ManageAndFormatData", "Medium", 20, new[] { "Select range C2:C25", "Data tab > Data Validation", "Allow: Whole number", "Minimum: 0, Maximum: 10000", "Click OK" }),
                        MakeTask("e1-p1-t4", 4, "Create a named range called \"TopSellers\" that refers to the range A2:A10 on the Sales worksheet.", "ManageWorkbookOptionsAndSettings", "Easy", 15, new[] { "Formulas tab > Name Manager > New", "Name: TopSellers", "Refers to: Sales!$A$2:$A$10", "Click OK" }),
                        MakeTask("e1-p1-t5", 5, "On the Sales worksheet, insert a SUMIFS formula in cell F22 that calculates the total quantity sold for the \"Cherry\" flavor in the \"West\" region.", "CreateAdvancedFormulasAndMacros", "Hard", 30, new[] { "Click cell F22", "Type: =SUMIFS(D4:D20,A4:A20,\"Cherry\",B4:B20,\"West\")", "Press Enter" }, "=SUMIFS(D4:D20,A4:A20,\"Cherry\",B4:B20,\"West\")"),
                    }
                },
                new
                {
                    id = "e1-snackwagon", num = 2, title = "Snack Wagon", description = "You manage a food truck business workbook that tracks daily sales, expenses, and menu items. The workbook needs sorting, PivotTables, and advanced formulas.",
                    tasks = new object[]
                    {
                        MakeTask("e1-p2-t1", 1, "Sort the data on the Daily Sales worksheet first by Date in ascending order, and then by Revenue in descending order.", "ManageAndFormatData", "Easy", 15, new[] { "Click inside the data", "Data tab > Sort", "Sort by Date (Ascending)", "Add Level: Then by Revenue (Descending)", "Click OK" }),
                        MakeTask("e1-p2-t2", 2, "Create a PivotTable from the data on the Daily Sales worksheet. Place it on a new worksheet. Add Location to Rows and Revenue to Values.", "ManageAdvancedChartsAndTables", "Medium", 20, new[] { "Select the data range", "Insert tab > PivotTable", "Choose New Worksheet", "Drag Location to Rows", "Drag Revenue to Values" }),
                        MakeTask("e1-p2-t3", 3, "On the Menu worksheet, use the IF and ISBLANK functions in cell D2 to display \"Available\" if cell C2 is not blank, otherwise display \"Sold Out\".", "CreateAdvancedFormulasAndMacros", "Medium", 20, new[] { "Click cell D2", "Type: =IF(ISBLANK(C2),\"Sold Out\",\"Available\")", "Press Enter" }, "=IF(ISBLANK(C2),\"Sold Out\",\"Available\")"),
                        MakeTask("e1-p2-t4", 4, "Apply a custom number format to the range E2:E30 on the Daily Sales worksheet to display values as currency with two decimal places and a thousands separator.", "ManageAndFormatData", "Easy", 15, new[] { "Select range E2:E30", "Right-click > Format Cells", "Category: Currency", "Decimal places: 2", "Click OK" }),
                        MakeTask("e1-p2-t5", 5, "Create a macro named \"FormatReport\" that applies bold formatting to row 1 and sets the column width of columns A through F to 15.", "CreateAdvancedFormulasAndMacros", "Hard", 30, new[] { "View tab > Macros > Record Macro", "Name: FormatReport", "Select row 1 > Bold", "Select columns A:F > Column Width 15", "Stop Recording" }),
                    }
                },
                new
                {
                    id = "e1-scuba", num = 3, title = "Scuba", description = "You work for a scuba diving school and maintain a workbook that manages a course catalog, instructor assignments, and locker code assignments.",
                    tasks = new object[]
                    {
                        MakeTask("e1-p3-t1", 1, "Protect the workbook structure so users cannot add, change, or delete worksheets. Use the password 12345.", "ManageWorkbookOptionsAndSettings", "Easy", 15, new[] { "Click the Review tab", "Click Protect Workbook", "Ensure \"Structure\" is checked", "Enter the password: 12345", "Click OK", "Re-enter the password: 12345", "Click OK" }),
                        MakeTask("e1-p3-t2", 2, "Configure Excel to Save AutoRecover information every 7 minutes.", "ManageWorkbookOptionsAndSettings", "Easy", 15, new[] { "Click the File tab", "Click Options", "Click Save in the left panel", "Change AutoRecover interval to 7", "Click OK" }),
                        MakeTask("e1-p3-t3", 3, "On the Search Catalog worksheet, construct a lookup in cell B8 that searches for the value in cell B6 in the first column of the SCUBA Courses table and returns the corresponding Instructor Name from the fourth column.", "CreateAdvancedFormulasAndMacros", "Hard", 20, new[] { "Navigate to the Search Catalog worksheet", "Click on cell B8", "Type: =VLOOKUP(B6,'SCUBA Courses'!A:D,4,FALSE)", "Press Enter" }, "=VLOOKUP(B6,'SCUBA Courses'!A:D,4,FALSE)"),
                        MakeTask("e1-p3-t4", 4, "On the Locker Codes worksheet, insert a function into cell B5 that will generate an array of random integers to populate 5 columns and 10 rows with values from 0 to 9.", "CreateAdvancedFormulasAndMacros", "Medium", 25, new[] { "Navigate to the Locker Codes worksheet", "Click on cell B5", "Type: =RANDARRAY(10,5,0,9,TRUE)", "Press Enter" }, "=RANDARRAY(10,5,0,9,TRUE)"),
                        MakeTask("e1-p3-t5", 5, "On the SCUBA Courses worksheet, insert a function into cell E7 that will filter the data in the SCUBA Course Catalog to display only courses for the Instructor Name referenced in cell F5.", "CreateAdvancedFormulasAndMacros", "Hard", 25, new[] { "Navigate to the SCUBA Courses worksheet", "Click on cell E7", "Type: =FILTER(A2:C20,D2:D20=F5)", "Press Enter" }, "=FILTER(A2:C20,D2:D20=F5)"),
                    }
                },
                new
                {
                    id = "e1-populations", num = 4, title = "Populations", description = "You are working with a world demographics workbook that contains data about capital cities, populations, and regional classifications including PivotTables.",
                    tasks = new object[]
                    {
                        MakeTask("e1-p4-t1", 1, "Remove all duplicate records from the World Capital Cities worksheet. Do not remove any other records.", "ManageAndFormatData", "Easy", 15, new[] { "Navigate to the World Capital Cities worksheet", "Click inside the data table", "Data tab > Remove Duplicates", "Ensure all columns are checked", "Click OK" }),
                        MakeTask("e1-p4-t2", 2, "In cell H3 on the World Capital Cities worksheet, use the INDEX function combined with the MATCH function to find the population of the capital city entered into cell G3.", "CreateAdvancedFormulasAndMacros", "Hard", 25, new[] { "Click cell H3", "Type: =INDEX(C2:C200,MATCH(G3,A2:A200,0))", "Press Enter" }, "=INDEX(C2:C200,MATCH(G3,A2:A200,0))"),
                        MakeTask("e1-p4-t3", 3, "On the Top 15 Cities worksheet, add a slicer to the PivotTable for the Region field.", "ManageAdvancedChartsAndTables", "Medium", 20, new[] { "Click inside the PivotTable", "PivotTable Analyze tab > Insert Slicer", "Check \"Region\"", "Click OK" }),
                        MakeTask("e1-p4-t4", 4, "Modify the PivotTable on the Top 15 Cities worksheet to show values as \"% of Grand Total\" instead of raw numbers.", "ManageAdvancedChartsAndTables", "Medium", 20, new[] { "Right-click a value in the PivotTable", "Show Values As > % of Grand Total" }),
                        MakeTask("e1-p4-t5", 5, "Create a PivotChart from the PivotTable on the Top 15 Cities worksheet. Use a Clustered Bar chart type.", "ManageAdvancedChartsAndTables", "Medium", 20, new[] { "Click inside the PivotTable", "PivotTable Analyze tab > PivotChart", "Select Clustered Bar", "Click OK" }),
                    }
                },
                new
                {
                    id = "e1-exports", num = 5, title = "Exports", description = "You maintain a workbook tracking international grain exports including shipping data, customs forms, and financial summaries requiring advanced Excel features.",
                    tasks = new object[]
                    {
                        MakeTask("e1-p5-t1", 1, "On the Shipping worksheet, use the XLOOKUP function in cell E3 to find the shipping cost for the country in cell A3 from the Rates table.", "CreateAdvancedFormulasAndMacros", "Medium", 20, new[] { "Click cell E3", "Type: =XLOOKUP(A3,Rates!A:A,Rates!C:C)", "Press Enter" }, "=XLOOKUP(A3,Rates!A:A,Rates!C:C)"),
                        MakeTask("e1-p5-t2", 2, "Group the rows 5 through 15 on the Financial Summary worksheet to create a collapsible outline.", "ManageAndFormatData", "Easy", 15, new[] { "Select rows 5 through 15", "Data tab > Group" }),
                        MakeTask("e1-p5-t3", 3, "On the Customs worksheet, insert a nested IF formula in cell C2 that returns \"Priority\" if B2 > 10000, \"Standard\" if B2 > 5000, otherwise \"Economy\".", "CreateAdvancedFormulasAndMacros", "Hard", 25, new[] { "Click cell C2", "Type: =IF(B2>10000,\"Priority\",IF(B2>5000,\"Standard\",\"Economy\"))", "Press Enter" }, "=IF(B2>10000,\"Priority\",IF(B2>5000,\"Standard\",\"Economy\"))"),
                        MakeTask("e1-p5-t4", 4, "Save the Financial Summary worksheet as a separate PDF file. Include only the Financial Summary worksheet.", "ManageWorkbookOptionsAndSettings", "Easy", 15, new[] { "Click the Financial Summary tab", "File > Save As", "Change type to PDF", "Options > Active sheet(s)", "Click Save" }),
                        MakeTask("e1-p5-t5", 5, "Insert a Waterfall chart on the Financial Summary worksheet using the data in the range A1:B8.", "ManageAdvancedChartsAndTables", "Medium", 25, new[] { "Select range A1:B8", "Insert tab > Waterfall Chart", "Position the chart on the worksheet" }),
                    }
                },
            };
        }

        /// <summary>
        /// Wraps a fresh GetProjects result with exam-level settings. A duration of 3000 seconds is
        /// 50 minutes, and the passing score is 700 out of a maximum of 1000. The four domain
        /// percentages add up to 1.00 (0.16 + 3 × 0.28).
        /// </summary>
        public static object GetExam()
        {
            // The exam id and the duration must stay equal to the examId and remainingSeconds that
            // CreateSession writes, because the two methods repeat these values rather than
            // sharing them.
            return new
            {
                id = "mo211-practice-exam-1",
                title = "MOS Excel Expert (MO-211) - Practice Exam 1",
                passingScore = 700,
                maxScore = 1000,
                durationSeconds = 3000,
                projects = GetProjects(),
                objectiveDomains = new object[]
                {
                    new { id = "ManageWorkbookOptionsAndSettings", name = "Manage Workbook Options & Settings", percentage = 0.16 },
                    new { id = "ManageAndFormatData", name = "Manage & Format Data", percentage = 0.28 },
                    new { id = "CreateAdvancedFormulasAndMacros", name = "Create Advanced Formulas & Macros", percentage = 0.28 },
                    new { id = "ManageAdvancedChartsAndTables", name = "Manage Advanced Charts & Tables", percentage = 0.28 },
                }
            };
        }

        /// <summary>
        /// Builds a new session for the demo exam. The mode value is passed through unchecked.
        /// </summary>
        public static object CreateSession(int mode)
        {
            // Calling GetProjects again gives the session the same project and task ids, in the
            // same order, as GetExam.
            var projectsObj = GetProjects();
            var projectSnapshots = new List<object>();
            // The projects are anonymous types, so their members are read through dynamic.
            // Renaming id or tasks in GetProjects would fail here at run time, not at compile
            // time.
            foreach (dynamic p in projectsObj)
            {
                var taskSnapshots = new List<object>();
                foreach (dynamic t in p.tasks)
                {
                    // Every task starts with status 0.
                    taskSnapshots.Add(new
                    {
                        taskId = (string)t.id,
                        status = 0
                    });
                }
                // Each project snapshot starts collapsed and not completed, and its task list
                // keeps the same order as the project's tasks.
                projectSnapshots.Add(new
                {
                    projectId = (string)p.id,
                    expanded = false,
                    completed = false,
                    tasks = taskSnapshots.ToArray()
                });
            }

            // The session id comes from the current Unix time in milliseconds, so two sessions
            // created in the same millisecond get the same id. startTime reads the clock
            // separately in round-trip ("o") format. The indexes start at the first task of the
            // first project.
            return new
            {
                sessionId = $"session-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                examId = "mo211-practice-exam-1",
                mode,
                startTime = DateTime.UtcNow.ToString("o"),
                remainingSeconds = 3000,
                currentProjectIndex = 0,
                currentTaskIndex = 0,
                projects = projectSnapshots.ToArray()
            };
        }
    }
}
