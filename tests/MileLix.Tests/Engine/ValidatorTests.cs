using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using MileLix.ExamEngine.Validators;
using Newtonsoft.Json;
using Xunit;

namespace MileLix.Tests.Engine
{
    /// <summary>Validator outcomes on the sample workbook, read through the OOXML readers as the launcher does.</summary>
    public class ValidatorTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();
        private readonly IExcelBridge _bridge;

        public ValidatorTests()
        {
            var path = SampleBook.Save(_dir.Path);
            _bridge = FakeBridge.Of(
                ("GetWorksheetLayout", a => WorksheetLayoutXmlReader.Read(path, (string)a[0])),
                ("GetTableDefinitions", a => TableXmlReader.ReadTables(path)),
                ("GetAutoFilters", a => TableXmlReader.ReadAutoFilters(path, (string)a[0])),
                ("GetReadOnlyRecommended", a => new ReadOnlyRecommendedInfo { ComValue = false, SavedCopyValue = WorkbookXmlReader.ReadReadOnlyRecommended(path) }),
                ("GetCellValue", a => (string)a[1] == "A1" ? "Region" : null));
            ValidatorFactory.RegisterAll();
        }

        public void Dispose() { _dir.Dispose(); }

        [Theory]
        // Pass: every check holds.
        [InlineData("PageSetupMatches", "Sales", null, "{'orientation':'landscape','paperSize':'A4','scaling':'fitAllColumnsOnOnePage','printTitleRows':'1:1','printArea':'A1:B3'}", false, GradeResult.Pass, 4)]
        [InlineData("SheetViewMatches", "Sales", null, "{'freezeAt':'A2','frozenRows':1,'showGridlines':false,'zoom':120}", false, GradeResult.Pass, 4)]
        [InlineData("HeaderFooterMatches", "Sales", null, "{'leftHeader':'Confidential','differentFirstPage':true,'firstPageHasFooter':true}", false, GradeResult.Pass, 4)]
        [InlineData("SheetVisibilityMatches", "Old", null, "{'state':'Hidden'}", false, GradeResult.Pass, 4)]
        [InlineData("TableStyleMatches", "Sales", "sales", "{'tableStyle':'Medium 2','showBandedRows':true,'showTotalRow':true,'totalsRowFunctions':{'Amount':'sum'},'totalsRowLabels':{'Region':'Total'}}", false, GradeResult.Pass, 4)]
        [InlineData("AutoFilterMatches", "Sales", "Sales", "{'filters':[{'column':'Region','values':['East'],'includeBlanks':true}]}", false, GradeResult.Pass, 4)]
        [InlineData("AutoFilterMatches", "Data", null, "{'filters':[{'column':'Score','operator':'>=','value':'50','operator2':'<','value2':'90'},{'column':'Grade','topPercent':10}],'exclusive':false}", false, GradeResult.Pass, 4)]
        [InlineData("WorkbookReadOnlyRecommended", null, null, "{'value':true}", false, GradeResult.Pass, 4)]
        // Partial credit: 3 of 4 checks, only when the rule allows it.
        [InlineData("PageSetupMatches", "Sales", null, "{'orientation':'portrait','paperSize':9,'margins':'narrow','pageOrder':'overThenDown'}", true, GradeResult.Partial, 3)]
        [InlineData("PageSetupMatches", "Sales", null, "{'orientation':'portrait','paperSize':9,'margins':'narrow','pageOrder':'overThenDown'}", false, GradeResult.Fail, 0)]
        // Fail: the workbook differs.
        [InlineData("AutoFilterMatches", "Data", null, "{'filtersCleared':true}", false, GradeResult.Fail, 0)]
        [InlineData("TableConvertedToRange", "Sales", "Sales", "{}", false, GradeResult.Fail, 0)]
        // Missing sheet or target.
        [InlineData("PageSetupMatches", "Nope", null, "{'orientation':'landscape'}", true, GradeResult.Fail, 0)]
        [InlineData("TableStyleMatches", "Data", "Sales", "{'tableStyle':'Medium 2'}", true, GradeResult.Fail, 0)]
        [InlineData("TableStyleMatches", "Old", null, "{'tableStyle':'Medium 2'}", true, GradeResult.Fail, 0)]
        [InlineData("ExcelCellValueEquals", "Sales", null, "{'value':'Region'}", false, GradeResult.Fail, 0)]
        // A rule that checks nothing is never a pass.
        [InlineData("SheetViewMatches", "Sales", null, "{}", true, GradeResult.Fail, 0)]
        public void Validate_GradesTheSavedWorkbook(string type, string sheet, string table, string expected, bool partial,
            GradeResult result, int points)
        {
            var rule = new ValidatorRule
            {
                ValidatorId = "v",
                Type = (ValidatorType)Enum.Parse(typeof(ValidatorType), type),
                Points = 4,
                AllowPartialCredit = partial,
                Target = new ValidatorTarget { Worksheet = sheet, TableName = table },
                Expected = JsonConvert.DeserializeObject<ValidatorExpected>(expected.Replace('\'', '"'))
            };

            var graded = ValidatorFactory.GetValidator(rule.Type).Validate(_bridge, rule);

            Assert.True(result == graded.Result, graded.Result + ": " + graded.Evidence);
            Assert.Equal(points, graded.PointsEarned);
            Assert.Equal(4, graded.PointsPossible);
        }
    }
}
