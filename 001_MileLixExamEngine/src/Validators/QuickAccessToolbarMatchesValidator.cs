using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// UserInterface.QuickAccessToolbarMatches — checks that the requested commands are on this workbook's own
    /// Quick Access Toolbar: <see cref="IExcelBridge.GetQuickAccessToolbar"/> reads the workbook customisation saved in the
    /// candidate's file. A workbook without a toolbar customisation of its own fails; otherwise each requested
    /// command is one check.
    ///
    /// <para><c>expected.controls</c> is a list of commands by id (<c>FileSave</c>, <c>Undo</c>,
    /// <c>FilePrintQuick</c>) or — a touch more forgiving — by their id-like alias (<c>quickprint</c>,
    /// <c>printpreview</c>, <c>save</c>, <c>undo</c>, ...).</para>
    /// </summary>
    public class QuickAccessToolbarMatchesValidator : ValidatorBase
    {
        /// <summary>Friendly names used in expectations, mapped onto the commands' own ids (Ribbon X standard ids).</summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["quickprint"] = "FilePrintQuick",
            ["printpreviewandprint"] = "FilePrintPreview",
            ["printpreview"] = "FilePrintPreview",
            ["save"] = "FileSave",
            ["undo"] = "Undo",
            ["redo"] = "Redo",
            ["new"] = "FileNew",
            ["newfile"] = "FileNew",
            ["open"] = "FileOpen",
            ["email"] = "FileSendAsAttachment",
            ["spelling"] = "Spelling",
            ["sortascending"] = "SortAscendingExcel",
            ["sortdescending"] = "SortDescendingExcel",
            ["calculatenow"] = "CalculateNow"
        };

        public override ValidatorType Type => ValidatorType.QuickAccessToolbarMatches;

        /// <param name="nameOrId">A command id or one of the friendly aliases.</param>
        internal static string ToId(string nameOrId)
        {
            // A null input becomes empty rather than throwing; an empty id then never matches a
            // toolbar control.
            var s = (nameOrId ?? string.Empty).Trim();
            // strip an "idMso:" prefix if they wrote one
            var colon = s.IndexOf(':');
            // Only the text after the first colon is kept, so "idMso:FileSave" becomes "FileSave".
            if (colon >= 0) s = s.Substring(colon + 1);
            // The alias lookup uses the normalized key form, which is why the alias keys are
            // lowercase with no spaces; anything that is not an alias passes through unchanged as
            // an id.
            return Aliases.TryGetValue(ExpectationText.Key(s), out var id) ? id : s;
        }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var expectedRaw = GetAdditionalStringList(rule.Expected, "controls");
            if (expectedRaw == null || expectedRaw.Count == 0)
                return NoCheckableExpectation(rule, "controls");
            var wanted = expectedRaw.Select(ToId).ToList();
            var expected = $"Expected on the Quick Access Toolbar for this workbook: {string.Join(", ", wanted)}.";

            QuickAccessToolbarInfo qat;
            try { qat = excel.GetQuickAccessToolbar(); }
            catch (Exception ex) { return CouldNotRead(rule, $"the workbook's Quick Access Toolbar ({ex.Message})", expected); }
            if (qat == null)
                return CouldNotRead(rule, "the workbook's Quick Access Toolbar (no saved copy of the workbook could be read)", expected);

            // Commands saved only for all documents are not in the file, so they cannot be
            // credited here; this fails the whole rule instead of scoring each command.
            if (!qat.HasDocumentCustomization)
                return Fail(rule, "The workbook has no Quick Access Toolbar of its own (a command added \"For all documents\" is not stored in the workbook; choose this workbook in the \"Customize Quick Access Toolbar\" box).", expected);

            var tally = new CheckTally();
            foreach (var id in wanted)
            {
                // Control ids are compared case-insensitively. A command listed twice in the
                // expectation is counted twice.
                bool on = qat.Controls.Any(c => string.Equals(c, id, StringComparison.OrdinalIgnoreCase));
                tally.Add(on, on ? $"{id} is on the toolbar." : $"{id} is not on the toolbar.");
            }

            return Score(rule, tally.Passed, tally.Total,
                $"Workbook toolbar [{string.Join(", ", qat.Controls)}]: {tally.Evidence}", expected);
        }
    }
}
