/*
 * Builds a three-sheet workbook from raw OOXML parts and checks what the engine's file readers get
 * from it: sheet layout and print settings, tables and their filters, the read-only-recommended
 * flag, protection passwords, and the format of an exported file. SampleBook.Save starts from the
 * parts Xlsx.Book returns, then adds the connection, table and query-table parts by hand, wiring
 * each one in through a relationship file. The other test classes open this same workbook. Each
 * test saves into its own temporary folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Ooxml;
using Xunit;

namespace MileLix.Tests.Engine
{
    /// <summary>
    /// A workbook with three sheets: Sales (a frozen header row, 1.5 in B2 and its total in B3, page setup, header/footer, print area and titles,
    /// table "Sales" with a filter and a totals row), Data (a filter range and the query table "Scores", which
    /// shows no filter buttons) and Old (hidden, nothing set).
    /// </summary>
    internal static class SampleBook
    {
        /// <summary>
        /// The text goes into the XML as it stands, so it must hold no characters that need
        /// escaping.
        /// </summary>
        private static string Text(string cell, string text) => $"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{text}</t></is></c>";

        /// <summary>
        /// workbookExtra comes before the defined names, so passing an empty string drops only the
        /// read-only-recommended flag and keeps the print areas and titles.
        /// </summary>
        public static string Save(string folder, string workbookExtra = "<fileSharing readOnlyRecommended=\"1\"/>")
        {
            // localSheetId picks a sheet by position: 0 is Sales and 1 is Data. Sales'
            // Print_Titles lists its columns before its rows, and the layout test expects the
            // reader to split them into PrintTitleRows and PrintTitleColumns.
            var parts = Xlsx.Book(workbookExtra + "<definedNames>"
                    + "<definedName name=\"_xlnm.Print_Area\" localSheetId=\"0\">Sales!$A$1:$B$3</definedName>"
                    + "<definedName name=\"_xlnm.Print_Titles\" localSheetId=\"0\">Sales!$A:$A,Sales!$1:$1</definedName>"
                    + "<definedName name=\"_xlnm.Print_Area\" localSheetId=\"1\">Data!$C$3:$F$9</definedName></definedNames>",
                ("Sales", "<sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>"
                    + "<sheetViews><sheetView showGridLines=\"0\" zoomScale=\"120\" workbookViewId=\"0\"><pane ySplit=\"1\" topLeftCell=\"A2\" state=\"frozen\"/></sheetView></sheetViews>"
                    + "<sheetData><row r=\"1\">" + Text("A1", "Region") + Text("B1", "Amount") + "</row><row r=\"2\"><c r=\"B2\"><v>1.5</v></c></row><row r=\"3\"><c r=\"B3\"><f>SUBTOTAL(109,Sales[Amount])</f><v>1.5</v></c></row></sheetData>"
                    + "<printOptions horizontalCentered=\"1\" gridLines=\"1\"/>"
                    + "<pageMargins left=\"0.25\" right=\"0.25\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/>"
                    + "<pageSetup paperSize=\"9\" orientation=\"landscape\" fitToWidth=\"1\" fitToHeight=\"0\" pageOrder=\"overThenDown\" "
                    + "useFirstPageNumber=\"1\" firstPageNumber=\"5\" cellComments=\"atEnd\" errors=\"dash\"/>"
                    + "<headerFooter differentFirst=\"1\"><oddHeader>&amp;LConfidential&amp;RPage &amp;P</oddHeader><firstFooter>&amp;CFirst</firstFooter></headerFooter>"
                    + "<tableParts count=\"1\"><tablePart r:id=\"rId1\"/></tableParts>"),
                ("Data", "<sheetData><row r=\"3\">" + Text("C3", "Name") + Text("D3", "Score") + Text("E3", "Date") + Text("F3", "Grade") + "</row></sheetData>"
                    + "<autoFilter ref=\"C3:F9\"><filterColumn colId=\"0\" hiddenButton=\"1\"/>"
                    + "<filterColumn colId=\"1\"><customFilters and=\"1\"><customFilter operator=\"greaterThanOrEqual\" val=\"50\"/><customFilter operator=\"lessThan\" val=\"90\"/></customFilters></filterColumn>"
                    + "<filterColumn colId=\"2\"><filters><dateGroupItem year=\"2024\" month=\"3\" dateTimeGrouping=\"month\"/></filters></filterColumn>"
                    + "<filterColumn colId=\"3\"><top10 percent=\"1\" val=\"10\"/></filterColumn></autoFilter>"
                    + "<tableParts count=\"1\"><tablePart r:id=\"rId1\"/></tableParts>"),
                ("Old\" state=\"hidden", ""));
            // An entry for connections.xml is inserted just before the closing tag of the
            // workbook's relationship list, so the connection can be reached from the workbook.
            parts["xl/_rels/workbook.xml.rels"] = parts["xl/_rels/workbook.xml.rels"].Replace("</Relationships>",
                "<Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/connections\" Target=\"connections.xml\"/></Relationships>");
            // Connection id 1 is the one the query table names through connectionId, and its name
            // is what the tables test expects as ConnectionName.
            parts["xl/connections.xml"] = Xlsx.Part("connections", "<connection id=\"1\" name=\"Query - Scores\" type=\"5\"/>");
            // rId1 in each sheet's relationships matches the tablePart r:id written into that
            // sheet: table1 belongs to Sales and table2 to Data.
            parts["xl/worksheets/_rels/sheet1.xml.rels"] = Xlsx.Rels(("rId1", "table", "../tables/table1.xml"));
            parts["xl/worksheets/_rels/sheet2.xml.rels"] = Xlsx.Rels(("rId1", "table", "../tables/table2.xml"));
            // The table's name is Table1 but its displayName is Sales, and the readers report
            // Sales. Its filter covers A1:B2, which leaves out row 3, the totals row that
            // totalsRowCount declares.
            parts["xl/tables/table1.xml"] = Xlsx.Part("table",
                "<autoFilter ref=\"A1:B2\"><filterColumn colId=\"0\"><filters blank=\"1\"><filter val=\"East\"/></filters></filterColumn></autoFilter>"
                + "<tableColumns count=\"2\"><tableColumn id=\"1\" name=\"Region\" totalsRowLabel=\"Total\"/>"
                + "<tableColumn id=\"2\" name=\"Amount\" totalsRowFunction=\"custom\"><totalsRowFormula>SUBTOTAL(109,[Amount])</totalsRowFormula></tableColumn></tableColumns>"
                + "<tableStyleInfo name=\"TableStyleMedium2\" showFirstColumn=\"0\" showLastColumn=\"0\" showRowStripes=\"1\" showColumnStripes=\"0\"/>",
                "id=\"1\" name=\"Table1\" displayName=\"Sales\" ref=\"A1:B3\" totalsRowCount=\"1\"");
            // Scores is a query table with no style and no filter, so its StyleName and AutoFilter
            // read as null and it adds no filter to Data.
            parts["xl/tables/table2.xml"] = Xlsx.Part("table",
                "<tableColumns count=\"2\"><tableColumn id=\"1\" name=\"Name\"/><tableColumn id=\"2\" name=\"Score\"/></tableColumns>",
                "id=\"2\" name=\"Scores\" displayName=\"Scores\" ref=\"H1:I4\" tableType=\"queryTable\"");
            // The table reaches queryTable1 through its own relationships, and queryTable1 names
            // connection 1. That chain is how the reader gets from the table to the connection
            // name.
            parts["xl/tables/_rels/table2.xml.rels"] = Xlsx.Rels(("rId1", "queryTable", "../queryTables/queryTable1.xml"));
            parts["xl/queryTables/queryTable1.xml"] = Xlsx.Part("queryTable", "", "name=\"Scores\" connectionId=\"1\"");
            return Xlsx.Save(Path.Combine(folder, "sample.xlsx"), parts);
        }
    }

    public class OoxmlReaderTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        public void Dispose() { _dir.Dispose(); }

        [Fact]
        public void WorksheetLayout_ReadsEachSheetsPrintSettingsOrTheDefaults()
        {
            var path = SampleBook.Save(_dir.Path);
            // Sheet names match regardless of case: "sales" finds Sales.
            var sales = WorksheetLayoutXmlReader.Read(path, "sales").PageSetup;
            Assert.Equal(("Sales!$A$1:$B$3", "Sales!$1:$1", "Sales!$A:$A"), (sales.PrintArea, sales.PrintTitleRows, sales.PrintTitleColumns));
            Assert.Equal("Data!$C$3:$F$9", WorksheetLayoutXmlReader.Read(path, "Data").PageSetup.PrintArea);

            var old = WorksheetLayoutXmlReader.Read(path, "Old");
            Assert.Equal("hidden", old.State);
            var p = old.PageSetup;
            // Old sets nothing, so these are the values the reader falls back on: portrait, paper
            // size 1, scale 100, a right margin of 0.7, down then over, and no print area. Its
            // view shows grid lines at zoom 100 with no pane.
            Assert.Equal(("portrait", 1, 100, 0.7, "downThenOver", null), (p.Orientation, p.PaperSize, p.Scale, p.MarginRight, p.PageOrder, p.PrintArea));
            Assert.Equal((true, 100, null), (old.View.ShowGridLines, old.View.ZoomScale, old.View.PaneState));

            // A sheet that does not exist is reported through SheetFound rather than by throwing.
            Assert.False(WorksheetLayoutXmlReader.Read(path, "Nope").SheetFound);
        }

        [Fact]
        public void Tables_ReadColumnsStyleFilterAndQuerySource()
        {
            var tables = TableXmlReader.ReadTables(SampleBook.Save(_dir.Path));

            // Sales comes first, then Scores, each with the sheet it sits on.
            Assert.Equal(new[] { "Sales on Sales", "Scores on Data" }, tables.Select(t => t.Name + " on " + t.Worksheet).ToArray());
            var sales = tables[0];
            // table1 writes no headerRowCount or tableType, so 1 and "worksheet" are what the
            // reader assumes; totalsRowCount is read as written.
            Assert.Equal(("A1:B3", 1, 1, "worksheet", "TableStyleMedium2"), (sales.Reference, sales.HeaderRowCount, sales.TotalsRowCount, sales.TableType, sales.StyleName));
            Assert.Equal((false, false, true, false), (sales.ShowFirstColumn, sales.ShowLastColumn, sales.ShowRowStripes, sales.ShowColumnStripes));
            // Region has a totals label but no function, while Amount has the custom function
            // together with its formula.
            Assert.Equal(("Total", null, null), (sales.Columns[0].TotalsRowLabel, sales.Columns[0].TotalsRowFunction, sales.Columns[0].TotalsRowFormula));
            Assert.Equal(("custom", "SUBTOTAL(109,[Amount])"), (sales.Columns[1].TotalsRowFunction, sales.Columns[1].TotalsRowFormula));
            // The table's filter carries the table's display name and takes its column names from
            // the table's columns.
            Assert.Equal(("Sales", "A1:B2"), (sales.AutoFilter.TableName, sales.AutoFilter.Reference));
            Assert.Equal(new[] { "Region", "Amount" }, sales.AutoFilter.ColumnNames.ToArray());

            var scores = tables[1];
            Assert.Equal(("queryTable", "1", "Query - Scores", null, null), (scores.TableType, scores.QueryTableConnectionId, scores.ConnectionName, scores.StyleName, scores.AutoFilter));
        }

        [Fact]
        public void AutoFilters_ReadTheSheetRangeAndEachTableWithButtons()
        {
            var path = SampleBook.Save(_dir.Path);
            // Single holds because Scores, the other table on Data, has no filter.
            var data = TableXmlReader.ReadAutoFilters(path, "Data").Single();

            // A sheet-level filter has no table name, and its column names come from the header
            // cells in row 3.
            Assert.Equal((null, "C3:F9"), (data.TableName, data.Reference));
            Assert.Equal(new[] { "Name", "Score", "Date", "Grade" }, data.ColumnNames.ToArray());
            var c = data.FilterColumns;
            // A filter column's kind follows what it contains: hiddenButton alone gives none,
            // customFilters gives custom, a date group gives values, and top10 gives top10.
            Assert.Equal(new[] { "none", "custom", "values", "top10" }, c.Select(x => x.Kind).ToArray());
            Assert.Equal(("Score", true), (c[1].ColumnName, c[1].CustomAnd));
            Assert.Equal(new[] { "greaterThanOrEqual 50", "lessThan 90" }, c[1].Criteria.Select(x => x.Operator + " " + x.Value).ToArray());
            // A date group reads as the year and month joined by a dash, with no leading zero.
            Assert.Equal(new[] { "2024-3" }, c[2].DateGroups.ToArray());
            // top10 sets no top attribute, yet Top reads true; percent and val give Percent and
            // 10.
            Assert.Equal((true, true, (double?)10), (c[3].Top, c[3].Percent, c[3].TopValue));

            var sales = TableXmlReader.ReadAutoFilters(path, "Sales").Single();
            // blank="1" sets IncludesBlank, and colId 0 is named after the table's first column.
            Assert.Equal(("Sales", "Region", "values", true), (sales.TableName, sales.FilterColumns[0].ColumnName, sales.FilterColumns[0].Kind, sales.FilterColumns[0].IncludesBlank));
            Assert.Equal(new[] { "East" }, sales.FilterColumns[0].Values.ToArray());
            // An unknown sheet gives an empty list rather than an error.
            Assert.Empty(TableXmlReader.ReadAutoFilters(path, "Nope"));
        }

        [Theory]
        [InlineData("<fileSharing readOnlyRecommended=\"1\"/>", true)]
        [InlineData("", false)]
        public void ReadOnlyRecommended_ReadsTheFileSharingFlag(string fileSharing, bool expected)
        {
            // With no fileSharing element the flag reads false.
            Assert.Equal(expected, WorkbookXmlReader.ReadReadOnlyRecommended(SampleBook.Save(_dir.Path, fileSharing)));
        }

        // "Exam1" with salt 00..0F and 100000 spins, and the legacy hashes of "password" and "secret".
        private const string Hashed = "algorithmName=\"SHA-512\" saltValue=\"AAECAwQFBgcICQoLDA0ODw==\" spinCount=\"100000\" "
            + "hashValue=\"7P3AI7Z+9UPWe3krFsPOoKJUdaY3oev+Snz+v9br2gEbdjljMTye0QaEQN7E6WUpS4gLBI8rXsK8ryalI+M/ew==\"";

        /// <summary>
        /// One workbook carries three protections: lockStructure on the workbook, a salted SHA-512
        /// hash with a spin count on Sheet1, and a protected range named Input. Each case checks
        /// one scope. The range is asked for as "input", so range names match regardless of case,
        /// but passwords do not: "exam1" and "Secret" fail. A null password still finds a password
        /// set, and simply does not match it.
        /// </summary>
        [Theory]
        [InlineData(ProtectionScope.Worksheet, "Exam1", true, true)]
        [InlineData(ProtectionScope.Worksheet, "exam1", true, false)]
        [InlineData(ProtectionScope.Worksheet, null, true, false)]
        [InlineData(ProtectionScope.Workbook, "password", true, true)]
        [InlineData(ProtectionScope.AllowEditRange, "secret", true, true)]
        [InlineData(ProtectionScope.AllowEditRange, "Secret", true, false)]
        public void ProtectionHashVerifier_ChecksThePasswordAgainstTheSavedHash(ProtectionScope scope, string password, bool hasPassword, bool matches)
        {
            var parts = Xlsx.Book("<workbookProtection lockStructure=\"1\" workbookPassword=\"83AF\"/>",
                ("Sheet1", $"<sheetProtection sheet=\"1\" {Hashed}/><protectedRanges><protectedRange name=\"Input\" sqref=\"B2:B5\" password=\"DAA7\"/></protectedRanges>"));
            var path = Xlsx.Save(Path.Combine(_dir.Path, "p.xlsx"), parts);

            var check = ProtectionHashVerifier.Verify(path, scope, "Sheet1", "input", null, password);

            // Detail is used as the assertion message, so a run that did not verify shows why.
            Assert.True(check.VerificationRan, check.Detail);
            Assert.Equal((true, hasPassword, matches), (check.IsProtected.Value, check.HasPassword.Value, check.PasswordMatches.Value));
        }

        [Fact]
        public void ProtectionHashVerifier_ReportsUnprotectedAndUnreadable()
        {
            var path = Xlsx.Save(Path.Combine(_dir.Path, "p.xlsx"), Xlsx.Book("", ("Sheet1", "<sheetProtection sheet=\"0\"/>")));

            // sheet="0" counts as unprotected, and a workbook with no workbookProtection element
            // is unprotected too.
            Assert.False(ProtectionHashVerifier.Verify(path, ProtectionScope.Worksheet, "Sheet1", null, null, "x").IsProtected);
            Assert.False(ProtectionHashVerifier.Verify(path, ProtectionScope.Workbook, null, null, null, "x").IsProtected);
            // A missing sheet, or a file that is not a zip, stops verification, so VerificationRan
            // is false instead of an IsProtected answer.
            Assert.False(ProtectionHashVerifier.Verify(path, ProtectionScope.Worksheet, "Nope", null, null, "x").VerificationRan);
            Assert.False(ProtectionHashVerifier.Verify(_dir.File("broken.xlsx", "not a zip"), ProtectionScope.Workbook, null, null, null, "x").VerificationRan);
        }

        [Theory]
        [InlineData("%PDF-1.7 ...", "pdf")]
        [InlineData("Name,Score\r\nAda,90\r\n", "text")]
        [InlineData("", "empty")]
        [InlineData("xl/workbook.xml", "xlsx")]
        [InlineData("xl/vbaProject.bin", "zip")]
        [InlineData("bin\0ary", "unknown")]
        public void ExportedFileInspector_DetectsTheFormatFromTheBytes(string content, string format)
        {
            // Every case is saved under the same .dat name, so the format has to come from the
            // bytes, not from the extension.
            var path = Path.Combine(_dir.Path, "export.dat");
            if (content.StartsWith("xl/"))
                Xlsx.Save(path, new System.Collections.Generic.Dictionary<string, string> { [content] = "<x/>" });
            else
                File.WriteAllText(path, content);

            var info = ExportedFileInspector.Inspect(path);

            Assert.True(info.Exists);
            Assert.Equal(format, info.DetectedFormat);
            // Text is filled in only for text files.
            Assert.Equal(format == "text" ? content : null, info.Text);
        }

        [Theory]
        [InlineData("report.pdf", true)]
        [InlineData("../report.pdf", false)]
        [InlineData("a..b.pdf", false)]
        [InlineData("", false)]
        public void ExportedFileInspector_ResolvesOnlyPlainNamesInsideTheFolder(string name, bool resolves)
        {
            // Any "..", even inside a name such as a..b.pdf, is refused, and so is an empty name.
            // A path comes back exactly when no error does, and it is then the name joined to the
            // folder.
            var full = ExportedFileInspector.ResolveInFolder(_dir.Path, name, out var error);

            Assert.Equal(resolves, full != null);
            Assert.Equal(resolves, error == null);
            if (resolves) Assert.Equal(Path.Combine(_dir.Path, name), full);
        }
    }
}
