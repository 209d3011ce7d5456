/*
 * Pins down, case by case, the comparisons graders use: formula equivalence, result equivalence,
 * matching a formula against one moved by a single row and column offset, and number-format
 * matching, which must give an empty reason exactly when it matches.
 */
using MileLix.ExamEngine.Scoring;
using Xunit;

namespace MileLix.Tests.Engine
{
    /// <summary>The comparison rules graders rest on.</summary>
    public class ScoringRulesTests
    {
        /// <summary>
        /// Alike: case, $ signs, ; or , as separator, spaces, the order of + and * operands and of
        /// MAX arguments, and TRUE against 1. Not alike: swapped operands of -, / or &amp;, swapped
        /// IF branches, an unclosed parenthesis, or a null formula.
        /// </summary>
        [Theory]
        [InlineData("=SUM(A1:A3)", "=sum($A$1:$A$3)", true)]
        [InlineData("=SUM(A1;B1)", "=SUM(A1, B1)", true)]
        [InlineData("=A1+B1*C1", "=C1*B1+A1", true)]
        [InlineData("=MAX(B1,A1)", "=MAX(A1,B1)", true)]
        [InlineData("=IF(A1>0,TRUE,B1)", "=IF(A1>0,1,B1)", true)]
        [InlineData("=A1-B1", "=B1-A1", false)]
        [InlineData("=A1/B1", "=B1/A1", false)]
        [InlineData("=IF(A1,B1,C1)", "=IF(A1,C1,B1)", false)]
        [InlineData("=A1&\"x\"", "=\"x\"&A1", false)]
        [InlineData("=SUM(A1:A3", "=SUM(A1:A3)", false)]
        [InlineData(null, "=A1", false)]
        public void FormulaEquivalence_MatchesFormulasThatExcelTreatsAlike(string actual, string expected, bool same)
        {
            Assert.Equal(same, FormulaEquivalence.AreEquivalent(actual, expected));
        }

        /// <summary>
        /// Off by 0.0005 passes and by 0.002 fails, numeric text compares as a number, true matches
        /// "TRUE", text ignores case, and a null expected value gives no match.
        /// </summary>
        [Theory]
        [InlineData(1000.0005, 1000, true)]
        [InlineData(1000.002, 1000, false)]
        [InlineData("3.0", 3, true)]
        [InlineData(true, "TRUE", true)]
        [InlineData("East", "east", true)]
        [InlineData("East", null, false)]
        public void FormulaEquivalence_ComparesResultsWithinTolerance(object actual, object expected, bool same)
        {
            Assert.Equal(same, FormulaEquivalence.AreResultsEquivalent(actual, expected));
        }

        /// <summary>
        /// The offsets say how far actual sits from expected, e.g. B3+C3 against A1+B1 gives 2 rows
        /// and 1 column. A $ part must stay put and carry $ in both, and every relative reference
        /// must move by the same amount.
        /// </summary>
        [Theory]
        [InlineData("=B3+C3", "=A1+B1", true, 2, 1)]
        [InlineData("=SUM(B2:B5)*$A$1", "=SUM(A1:A4)*$A$1", true, 1, 1)]
        [InlineData("=A$1*B5", "=A$1*B2", true, 3, 0)]
        [InlineData("=$A$2+B2", "=$A$1+B1", false, null, null)]
        [InlineData("=A2+C1", "=A1+B1", false, null, null)]
        [InlineData("=A2-B2", "=A1+B1", false, null, null)]
        [InlineData("=$A2", "=A1", false, null, null)]
        public void RelativeFormulaComparer_AllowsOneConsistentShift(string actual, string expected, bool match, int? rows, int? columns)
        {
            Assert.Equal(match, RelativeFormulaComparer.TryMatch(actual, expected, out var rowOffset, out var colOffset));
            if (match) Assert.Equal((rows, columns), (rowOffset, colOffset));
        }

        /// <summary>
        /// An extra thousands separator in actual passes (#,##0 against 0) but a missing one fails,
        /// and a locale tag is ignored. Decimals, placeholders, time units, sections and date order
        /// must agree. The accounting layout matches $#,##0.00 only with the accounting flag set.
        /// </summary>
        [Theory]
        [InlineData("#,##0.00", "#,##0.00", false, true)]
        [InlineData("[$-415]0.0", "0.0", false, true)]
        [InlineData("#,##0", "0", false, true)]
        [InlineData("0", "#,##0", false, false)]
        [InlineData("0.00", "0.0", false, false)]
        [InlineData("0.##", "0.00", false, false)]
        [InlineData("# ?/?", "# ??/??", false, false)]
        [InlineData("mm:ss.00", "hh:mm.00", false, false)]
        [InlineData("0.00", "0.00;[Red]-0.00", false, false)]
        [InlineData("yyyy-mm-dd", "mm/dd/yyyy", false, false)]
        [InlineData("_($* #,##0.00_);_($* (#,##0.00);_($* \"-\"??_);_(@_)", "$#,##0.00", true, true)]
        [InlineData("_($* #,##0.00_);_($* (#,##0.00);_($* \"-\"??_);_(@_)", "$#,##0.00", false, false)]
        [InlineData("", "0.00", false, false)]
        public void NumberFormatComparer_ComparesWhatTheFormatDisplays(string actual, string expected, bool accounting, bool matches)
        {
            Assert.Equal(matches, NumberFormatComparer.Matches(actual, expected, accounting, out var reason));
            Assert.Equal(matches, reason.Length == 0);
        }
    }
}
