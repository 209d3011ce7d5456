/*
 * Declares the JSON shapes of a task and its grading, bound by Newtonsoft.Json through the
 * camelCase names in each JsonProperty. A TaskDefinition holds ValidatorRule entries. Each rule
 * pairs a ValidatorType with a ValidatorTarget saying where to look and a ValidatorExpected saying
 * what to find, and IValidator.Validate turns one rule into a TaskResult. With no converter, enums
 * are written as numbers: Domain.ManageTablesAndTableData as 103, and GradeResult.Correct as 1,
 * the same as Pass. Reading accepts either the number or the name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    /// <summary>
    /// One task of a project. Its points are the sum of its validators' points.
    /// </summary>
    public class TaskDefinition
    {
        [JsonProperty("taskId")] public string TaskId { get; set; }
        [JsonProperty("domain")] public Enums.Domain Domain { get; set; }
        /// <summary>
        /// Has no initializer, so a task whose JSON lacks a validators key deserializes with
        /// Validators null, not empty.
        /// </summary>
        [JsonProperty("validators")] public List<ValidatorRule> Validators { get; set; }
    }

    /// <summary>
    /// Graded outcome of one validator or one task. PointsEarned never exceeds PointsPossible.
    /// </summary>
    public class TaskResult
    {
        [JsonProperty("taskId")] public string TaskId { get; set; }
        [JsonProperty("result")] public Enums.GradeResult Result { get; set; }
        [JsonProperty("pointsEarned")] public int PointsEarned { get; set; }
        [JsonProperty("pointsPossible")] public int PointsPossible { get; set; }
        [JsonProperty("evidence")] public string Evidence { get; set; }
        [JsonProperty("expectedDescription")] public string ExpectedDescription { get; set; }
        [JsonProperty("gradedAt")] public DateTime GradedAt { get; set; }
    }

    /// <summary>
    /// One check of a task: which validator, where it looks and what it expects.
    /// </summary>
    public class ValidatorRule
    {
        [JsonProperty("validatorId")] public string ValidatorId { get; set; }
        [JsonProperty("type")] public Enums.ValidatorType Type { get; set; }
        /// <summary>
        /// A missing points key leaves 0, and a missing allowPartialCredit leaves false.
        /// </summary>
        [JsonProperty("points")] public int Points { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("allowPartialCredit")] public bool AllowPartialCredit { get; set; }
        [JsonProperty("target")] public ValidatorTarget Target { get; set; }
        [JsonProperty("expected")] public ValidatorExpected Expected { get; set; }
    }

    /// <summary>Where a validator looks. Unused members stay null.</summary>
    public class ValidatorTarget
    {
        [JsonProperty("worksheet")] public string Worksheet { get; set; }
        [JsonProperty("cellReference")] public string CellReference { get; set; }
        [JsonProperty("rangeReference")] public string RangeReference { get; set; }
        [JsonProperty("tableName")] public string TableName { get; set; }
        [JsonProperty("pivotTableName")] public string PivotTableName { get; set; }
        [JsonProperty("macroName")] public string MacroName { get; set; }
        [JsonProperty("chartName")] public string ChartName { get; set; }
        [JsonProperty("slicerName")] public string SlicerName { get; set; }
    }

    /// <summary>
    /// What a validator expects. Keys the class does not name are kept in AdditionalProperties.
    /// </summary>
    public class ValidatorExpected
    {
        /// <summary>
        /// Typed as object, so Newtonsoft fills it according to the JSON token. A whole number
        /// arrives as long and a fraction as double, while an array or object arrives as JArray or
        /// JObject; "value": 5 reads as 5L, not 5.
        /// </summary>
        [JsonProperty("value")] public object Value { get; set; }
        [JsonProperty("formula")] public string Formula { get; set; }
        [JsonProperty("formulaPattern")] public string FormulaPattern { get; set; }
        [JsonProperty("fillColor")] public string FillColor { get; set; }
        [JsonProperty("fontColor")] public string FontColor { get; set; }
        [JsonProperty("chartType")] public string ChartType { get; set; }
        /// <summary>
        /// Nullable, so a missing key reads as null and stays distinct from an explicit 0;
        /// protectStructure and autoRecoverMinutes work the same way.
        /// </summary>
        [JsonProperty("chartStyle")] public int? ChartStyle { get; set; }
        [JsonProperty("sortField")] public string SortField { get; set; }
        [JsonProperty("sortOrder")] public string SortOrder { get; set; }
        [JsonProperty("secondSortField")] public string SecondSortField { get; set; }
        [JsonProperty("secondSortOrder")] public string SecondSortOrder { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("protectStructure")] public bool? ProtectStructure { get; set; }
        [JsonProperty("numberFormat")] public string NumberFormat { get; set; }
        [JsonProperty("conditionalFormatType")] public string ConditionalFormatType { get; set; }
        [JsonProperty("autoRecoverMinutes")] public int? AutoRecoverMinutes { get; set; }

        /// <summary>
        /// Any expected key that no property above names, such as "fontBold": true, lands here
        /// under its JSON name, read as Value is, and is written back out as a top-level key. The
        /// initializer keeps the dictionary non-null when no such key exists.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }
}
