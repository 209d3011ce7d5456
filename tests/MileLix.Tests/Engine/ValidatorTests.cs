/*
 * Grades one validator rule at a time against the sample workbook, read through an OpenBook's
 * bridge. Grade builds a four-point rule from a validator type name, a target and expected values
 * written as JSON with single quotes, then runs it through the validator ValidatorFactory returns
 * for that type. The constructor saves and opens the workbook and registers the validators before
 * any test runs, and Dispose releases the book before it removes the folder.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Validators;
using Newtonsoft.Json;
using Xunit;

namespace MileLix.Tests.Engine
{
    /// <summary>Validator outcomes on the sample workbook, open in the Excel stand-in and read through the launcher's bridge.</summary>
    public class ValidatorTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();
        private readonly OpenBook _book;

        public ValidatorTests()
        {
            _book = new OpenBook(SampleBook.Save(_dir.Path));
            ValidatorFactory.RegisterAll();
        }

        public void Dispose() { _book.Dispose(); _dir.Dispose(); }

        /// <summary>
        /// Each rule is worth 4 points. In the partial cases only the orientation differs, since
        /// Sales is landscape, so 3 of 4 checks hold: 3 points with partial credit, or a Fail and 0
        /// without it. Table names match regardless of case, and the sum check passes on Amount's
        /// custom SUBTOTAL totals formula. A table named on the wrong sheet, or a sheet with no
        /// table, fails the same way a missing sheet does.
        /// </summary>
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
        // A rule that checks nothing is never a pass.
        [InlineData("SheetViewMatches", "Sales", null, "{}", true, GradeResult.Fail, 0)]
        public void Validate_GradesTheSavedWorkbook(string type, string sheet, string table, string expected, bool partial,
            GradeResult result, int points)
        {
            var graded = Grade(type, new ValidatorTarget { Worksheet = sheet, TableName = table }, expected, partial);

            // The result and evidence form the message, so a wrong outcome shows why.
            Assert.True(result == graded.Result, graded.Result + ": " + graded.Evidence);
            Assert.Equal(points, graded.PointsEarned);
        }

        [Theory]
        [InlineData(null, "{'value':'Region'}", "validator misconfigured: no target cell")]
        // 1.05 would read as the same day as 1.5 if the numbers were taken for dates.
        [InlineData("B2", "{'value':1.05}", "Cell B2 contains '1.5'")]
        public void CellValueEquals_FailsWithoutACellOrOnAnotherNumber(string cell, string expected, string evidence)
        {
            // With no cell reference the validator fails as misconfigured rather than reading any
            // cell. B2 holds 1.5, which 1.05 must not match.
            var graded = Grade("ExcelCellValueEquals", new ValidatorTarget { Worksheet = "Sales", CellReference = cell }, expected, false);

            Assert.Equal(GradeResult.Fail, graded.Result);
            Assert.Contains(evidence, graded.Evidence);
        }

        [Fact]
        public void CellFormulaEquivalent_GivesHalfThePointsWhenOnlyTheResultMatches()
        {
            // B3 holds SUBTOTAL, not SUM, but its value of 1.5 matches, so the rule earns half of
            // its 4 points: 2, graded Partial.
            var graded = Grade("ExcelCellFormulaEquivalent", new ValidatorTarget { Worksheet = "Sales", CellReference = "B3" },
                "{'formula':'=SUM(B2)','value':1.5}", true);

            Assert.True(GradeResult.Partial == graded.Result, graded.Result + ": " + graded.Evidence);
            Assert.Equal(2, graded.PointsEarned);
        }

        private TaskResult Grade(string type, ValidatorTarget target, string expected, bool partial)
        {
            // Enum.Parse without ignoreCase is case-sensitive, so the type string must match a
            // ValidatorType member exactly. Single quotes are turned into double quotes before
            // parsing, which lets the JSON sit in attributes without escaping; any single quote
            // inside a value is turned as well.
            var rule = new ValidatorRule
            {
                ValidatorId = "v",
                Type = (ValidatorType)Enum.Parse(typeof(ValidatorType), type),
                Points = 4,
                AllowPartialCredit = partial,
                Target = target,
                Expected = JsonConvert.DeserializeObject<ValidatorExpected>(expected.Replace('\'', '"'))
            };
            return ValidatorFactory.GetValidator(rule.Type).Validate(_book.Bridge, rule);
        }
    }
}
