/*
 * Turns one dynamic validator entry into a typed ValidatorRule. Target and expected arrive as JSON
 * text and are deserialized here, while type and points come from the caller. The id falls back to
 * fallbackId when validatorId is absent or not a string, and a non-string description becomes
 * empty.
 */
using System;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.Enums;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        // =============================================================
        // HELPER: BUILD VALIDATOR RULE (with resilient serialization)
        // =============================================================
        private static ValidatorRule BuildRule(dynamic v, ValidatorType validatorType, int points,
            string targetJson, string expectedJson, string fallbackId)
        {
            var rule = new ValidatorRule
            {
                ValidatorId = v.validatorId as string ?? fallbackId,
                Type = validatorType,
                Target = JsonConvert.DeserializeObject<ValidatorTarget>(targetJson),
                Expected = JsonConvert.DeserializeObject<ValidatorExpected>(expectedJson),
                Points = points,
                AllowPartialCredit = false,
                Description = v.description as string ?? ""
            };
            // If allowPartialCredit cannot be cast to bool, the cast throws. The empty catch then
            // leaves the default false instead of losing the whole rule.
            try { rule.AllowPartialCredit = (bool)v.allowPartialCredit; } catch { }
            return rule;
        }
    }
}
