using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks the notes and comments of a worksheet, read from the workbook itself: on a
    /// task that says "enter X into the comment already in D6", the comment is part of the
    /// deliverable.
    /// <para>
    /// The cell (target.cellReference: a single cell such as "D6") must carry a note and/or
    /// a threaded comment. expected like this:
    /// <c>{ "validatorType": "CommentMatches", "target": { "worksheet": "Sheet1", "cellReference": "D6" },
    /// "expected": { "text": "Checked by reviewer", "minReplies": 1, "resolved": false } }</c>.
    /// The keys: kind ("note" | "comment" | "any", default any - a note is a comment in
    /// classic Excel terms, and a threaded comment a newer format of the same thing);
    /// exists (a boolean, default true); text (the comment's text); textContains (same, as a
    /// case-insensitive substring); replyContains (a case-insensitive substring of at least
    /// one reply; a note has none); minReplies (a whole number of at least 1: the thread
    /// must have at least that many replies); resolved (a boolean: the thread is marked Done or
    /// not).
    /// </para>
    /// <para>
    /// All checks are additive: the cell partially passes when it has the right kind of
    /// comment but only some of what was asked about it. exists: false checks that the cell
    /// has no comment or note at all.
    /// </para>
    /// </summary>
    public class CommentMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// Listed by NoCheckableExpectation when the rule sets neither exists nor any detail check.
        /// </summary>
        private const string Keys =
            "kind, exists, text, textContains, replyContains, minReplies, resolved";

        public override ValidatorType Type => ValidatorType.CommentMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var expected = rule.Expected;
            var worksheet = rule.Target?.Worksheet;
            if (string.IsNullOrWhiteSpace(worksheet) ||
                !A1Range.TryCell(rule.Target?.CellReference, out var row, out var column))
            {
                return Misconfigured(rule,
                    "the target needs a worksheet and a single cellReference.",
                    "Expected target.worksheet and target.cellReference.");
            }
            // Normalised from the parsed row and column, so "d6" or " D6 " reads back as D6 in
            // every message.
            var cell = A1Range.CellName(row, column);

            // kind: "any" by default.
            var kind = "any";
            // Any unrecognised spelling is a configuration error rather than silently treated as
            // "any"; "threadedcomment" maps to "comment".
            var rawKind = GetAdditionalRaw(expected, "kind");
            if (rawKind != null)
            {
                var k = ExpectationText.Key(ValueToString(rawKind));
                kind = k == "note" || k == "notes" ? "note"
                    : k == "comment" || k == "comments" || k == "threadedcomment" ? "comment"
                    : k == "any" ? "any"
                    : null;
                if (kind == null)
                {
                    return Misconfigured(rule,
                        "expected.kind must be \"note\", \"comment\" or \"any\", got '" +
                        ValueToString(rawKind) + "'.", "Expected kind note, comment or any.");
                }
            }

            var exists = GetAdditionalNullableBool(expected, "exists");
            // A key that is present but not a boolean is rejected; only a missing key leaves
            // exists unset, meaning true.
            if (HasAdditional(expected, "exists") && !exists.HasValue)
            {
                return Misconfigured(rule, "expected.exists must be true or false.",
                    "Expected exists true or false.");
            }
            // Blank or whitespace-only text counts as not given, so "text": "" adds no check
            // rather than demanding an empty comment.
            var text = Text(expected, "text");
            var textContains = Text(expected, "textContains");
            var reply = Text(expected, "replyContains");
            var minReplies = GetAdditionalNullableInt(expected, "minReplies");
            // Zero or negative would always pass, so it is rejected; a non-integer value arrives
            // as null and is rejected too.
            if (HasAdditional(expected, "minReplies") && (!minReplies.HasValue || minReplies.Value < 1))
            {
                return Misconfigured(rule, "expected.minReplies must be a whole number of at least 1.",
                    "Expected minReplies of 1 or more.");
            }
            var resolved = GetAdditionalNullableBool(expected, "resolved");
            if (HasAdditional(expected, "resolved") && !resolved.HasValue)
            {
                return Misconfigured(rule, "expected.resolved must be true or false.",
                    "Expected resolved true or false.");
            }
            var hasDetailChecks = text != null || textContains != null ||
                reply != null || minReplies.HasValue || resolved.HasValue;
            // exists left out with no detail keys gives nothing to grade; exists: true alone is
            // enough to check presence.
            if (!exists.HasValue && !hasDetailChecks)
            {
                return NoCheckableExpectation(rule, Keys);
            }
            // With exists: false there is no comment whose details could be compared.
            if (exists == false && hasDetailChecks)
            {
                return Misconfigured(rule,
                    "exists: false cannot be combined with text or reply checks.",
                    "Expected either exists: false or the comment's details.");
            }
            // Caught here because a note would otherwise fail these checks on every submission.
            if (kind == "note" && (reply != null || minReplies.HasValue || resolved.HasValue))
            {
                return Misconfigured(rule,
                    "notes have no replies and cannot be resolved; use kind \"comment\".",
                    "Expected kind comment for reply/resolved checks.");
            }

            var kindWord = kind == "note" ? "note" : kind == "comment" ? "comment" : "note or comment";
            // Null (exists left out) counts as true: detail checks imply the comment must be
            // there.
            var expectComment = exists != false;
            var expectedText = expectComment
                ? "Expected a " + kindWord + " on " + worksheet + "!" + cell +
                  (text != null ? " saying '" + text + "'" :
                   textContains != null ? " containing '" + textContains + "'" : string.Empty) +
                  (reply != null ? ", with a reply containing '" + reply + "'" : string.Empty) +
                  (minReplies.HasValue
                      ? string.Format(", with at least {0} repl{1}", minReplies.Value,
                          minReplies.Value == 1 ? "y" : "ies")
                      : string.Empty) +
                  (resolved.HasValue ? (resolved.Value ? ", resolved" : ", not resolved") : string.Empty) + "."
                : "Expected no " + kindWord + " on " + worksheet + "!" + cell + ".";

            List<CellCommentInfo> comments;
            try
            {
                comments = excel.GetCellComments(worksheet);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the notes and comments of '" + worksheet + "' (" + ex.Message + ")", expectedText);
            }
            // Null means no saved workbook could be read, so the result is reported as unreadable
            // (CouldNotRead, a Fail that says so).
            if (comments == null)
            {
                return CouldNotRead(rule,
                    "the notes and comments of '" + worksheet + "' (no saved copy of the workbook could be read)",
                    expectedText);
            }
            // References are compared as parsed row and column, not as strings, so "$D$6" or "d6"
            // from the reader still match.
            var onCell = comments.Where(c =>
                A1Range.TryCell(c.Reference, out var cr, out var cc) && cr == row && cc == column &&
                (kind == "any" || string.Equals(c.Kind, kind, StringComparison.OrdinalIgnoreCase))).ToList();

            // Only comments of the requested kind count here, so with kind "note" a threaded
            // comment left on the cell still passes.
            if (!expectComment)
            {
                return onCell.Count == 0
                    ? Pass(rule, cell + " has no " + kindWord + ".")
                    : Fail(rule, cell + " still has a " + onCell[0].Kind +
                        " (" + ExpectationText.Show(onCell[0].Text) + ").", expectedText);
            }

            if (onCell.Count == 0)
            {
                // Looks again without the kind filter so the evidence can say the cell holds the
                // other kind.
                var other = comments.FirstOrDefault(c =>
                    A1Range.TryCell(c.Reference, out var cr, out var cc) && cr == row && cc == column);
                var where = other != null ? "it has a " + other.Kind + ", not a " + kindWord
                    : comments.Count == 0 ? "the sheet has none"
                    : "notes/comments are on " + string.Join(", ", comments.Take(5).Select(c => c.Reference));
                return Fail(rule, cell + " has no " + kindWord + " (" + where + ").", expectedText);
            }

            // A cell can carry one note and one thread; the checks on an expected comment must
            // hold for at least one of what is there, and the evidence names a matching one.
            CheckTally best = null;
            foreach (var c in onCell)
            {
                var tally = new CheckTally();
                // Presence counts as one passed check, so a comment of the right kind that misses
                // every detail still earns partial credit.
                tally.Add(true, cell + " has a " + c.Kind + ".");
                if (text != null)
                {
                    tally.Add(ExpectationText.Same(c.Text, text),
                        "text " + ExpectationText.Show(c.Text) + " (expected '" + text + "').");
                }
                if (textContains != null)
                {
                    tally.Add(ExpectationText.Contains(c.Text, textContains),
                        "text " + ExpectationText.Show(c.Text) + " (expected it to contain '" + textContains + "').");
                }
                if (reply != null)
                {
                    tally.Add(c.Replies.Any(r => ExpectationText.Contains(r, reply)),
                        "replies [" + string.Join(" | ", c.Replies.Select(ExpectationText.Collapse)) +
                        "] (expected one containing '" + reply + "').");
                }
                if (minReplies.HasValue)
                {
                    tally.Add(c.Replies.Count >= minReplies.Value,
                        string.Format("{0} repl{1} (expected at least {2}).", c.Replies.Count,
                            c.Replies.Count == 1 ? "y" : "ies", minReplies.Value));
                }
                if (resolved.HasValue)
                {
                    tally.Add(c.Resolved == resolved.Value,
                        "thread " + (c.Resolved ? "resolved" : "open") +
                        " (expected " + (resolved.Value ? "resolved" : "open") + ").");
                }
                // The first comment meeting every check wins outright; otherwise the one with the
                // most passes is scored.
                if (tally.AllPassed)
                {
                    return Pass(rule, tally.Evidence);
                }
                // Strictly greater: on a tie the earlier comment's evidence is kept.
                if (best == null || tally.Passed > best.Passed)
                {
                    best = tally;
                }
            }
            // best is never null here: onCell has at least one entry and the first always sets it.
            return Score(rule, best.Passed, best.Total, best.Evidence, expectedText);
        }

        private static string Text(ValidatorExpected expected, string key)
        {
            var raw = GetAdditionalRaw(expected, key);
            if (raw == null)
            {
                return null;
            }
            var v = ValueToString(raw);
            // Trimmed so surrounding spaces in the rule do not affect matching or messages.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
    }
}
