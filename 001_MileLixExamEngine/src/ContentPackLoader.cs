using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace MileLix.ExamEngine;

/// <summary>
/// Reads exam content packs from the content pack directory structure.
/// Uses Newtonsoft.Json for deserialization.
/// </summary>
public class ContentPackLoader : IContentPackLoader
{
    /// <summary>
    /// Shared by every load and by ValidateContentPack, so all readers tolerate the same JSON:
    /// unknown properties and explicit nulls are skipped rather than rejected, leaving those
    /// members at their defaults.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore
    };

    /// <summary>
    /// Loads the content pack manifest from the root of a pack directory, which lists the exam ids.
    /// </summary>
    /// <param name="packPath">Absolute path to the content pack root directory.</param>
    /// <returns>A <see cref="ContentPackManifest"/> describing the pack.</returns>
    /// <exception cref="FileNotFoundException">Thrown when manifest.json does not exist.</exception>
    /// <exception cref="JsonException">Thrown when the JSON is malformed.</exception>
    public ContentPackManifest LoadManifest(string packPath)
    {
        // Whitespace-only paths are rejected along with null, but as ArgumentNullException, so
        // callers cannot tell an empty path from a missing one by exception type.
        if (string.IsNullOrWhiteSpace(packPath)) throw new ArgumentNullException(nameof(packPath));

        var manifestPath = Path.Combine(packPath, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Content pack manifest not found.", manifestPath);
        }

        var json = File.ReadAllText(manifestPath);
        // DeserializeObject returns null for an empty or "null" document without throwing, which
        // is why the result is checked below.
        var manifest = JsonConvert.DeserializeObject<ContentPackManifest>(json, JsonSettings);

        if (manifest == null)
        {
            throw new InvalidOperationException("Failed to deserialize manifest.json.");
        }

        return manifest;
    }

    /// <summary>
    /// Loads an exam definition by its id from the content pack directory structure.
    /// Reads exams/{examId}/exam.json.
    /// </summary>
    /// <param name="packPath">Absolute path to the content pack root directory.</param>
    /// <param name="examId">The exam identifier (e.g., "77-482" or "77-727").</param>
    /// <returns>A <see cref="DTOs.ExamDefinition"/>.</returns>
    /// <exception cref="FileNotFoundException">Thrown when exam.json does not exist.</exception>
    /// <exception cref="JsonException">Thrown when the JSON is malformed.</exception>
    public ExamDefinition LoadExamDefinition(string packPath, string examId)
    {
        if (string.IsNullOrWhiteSpace(packPath)) throw new ArgumentNullException(nameof(packPath));
        if (string.IsNullOrWhiteSpace(examId)) throw new ArgumentNullException(nameof(examId));

        // The id becomes a directory name as given, so an exam id must match its folder under
        // exams/ exactly as the file system compares names.
        var examPath = Path.Combine(packPath, "exams", examId, "exam.json");
        if (!File.Exists(examPath))
        {
            throw new FileNotFoundException($"Exam definition file not found for exam '{examId}'.", examPath);
        }

        var json = File.ReadAllText(examPath);
        var exam = JsonConvert.DeserializeObject<ExamDefinition>(json, JsonSettings);

        if (exam == null)
        {
            throw new InvalidOperationException($"Failed to deserialize exam definition '{examId}'.");
        }

        return exam;
    }

    /// <summary>
    /// Loads a project definition by its id from the content pack directory structure.
    /// Reads projects/{projectId}/project.json which contains the tasks and validators.
    /// </summary>
    /// <param name="packPath">Absolute path to the content pack root directory.</param>
    /// <param name="projectId">The project identifier (e.g., "PPP-PPT").</param>
    /// <returns>A <see cref="DTOs.ProjectDefinition"/>.</returns>
    /// <exception cref="FileNotFoundException">Thrown when project.json does not exist.</exception>
    /// <exception cref="JsonException">Thrown when the JSON is malformed.</exception>
    public ProjectDefinition LoadProjectDefinition(string packPath, string projectId)
    {
        if (string.IsNullOrWhiteSpace(packPath)) throw new ArgumentNullException(nameof(packPath));
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentNullException(nameof(projectId));

        var projectJsonPath = Path.Combine(packPath, "projects", projectId, "project.json");
        if (!File.Exists(projectJsonPath))
        {
            throw new FileNotFoundException($"Project definition file not found for project '{projectId}'.", projectJsonPath);
        }

        string json = File.ReadAllText(projectJsonPath);

        // Only JsonSerializationException is rewrapped here; a JsonReaderException from malformed
        // text still escapes as a JsonException, which ExamEngineCore.LoadProject catches
        // separately.
        ProjectDefinition? project;
        try
        {
            project = JsonConvert.DeserializeObject<ProjectDefinition>(json, JsonSettings);
        }
        catch (JsonSerializationException ex)
        {
            // The original exception is kept as the inner exception so the JSON path and line
            // reported by Newtonsoft.Json are not lost.
            throw new InvalidOperationException(
                $"Failed to deserialize project '{projectId}'. This often means a validator type name in project.json does not " +
                $"match the ValidatorType enum. Details: {ex.Message}", ex);
        }

        if (project == null)
        {
            throw new InvalidOperationException($"Failed to deserialize project definition '{projectId}'.");
        }

        return project;
    }

    /// <summary>
    /// Returns the absolute path to the workbook template file for a given project.
    /// The template is located at projects/{projectId}/workbook-template.xlsm, or workbook-template.xlsx
    /// when no .xlsm file exists.
    /// </summary>
    /// <param name="packPath">Absolute path to the content pack root directory.</param>
    /// <param name="projectId">The project identifier.</param>
    /// <returns>Absolute path to the template file.</returns>
    public string GetWorkbookTemplatePath(string packPath, string projectId)
    {
        if (string.IsNullOrWhiteSpace(packPath)) throw new ArgumentNullException(nameof(packPath));
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentNullException(nameof(projectId));

        // Prefer xlsm (macro-enabled) when available
        var xlsmPath = Path.Combine(packPath, "projects", projectId, "workbook-template.xlsm");
        // The .xlsx path is returned without checking that it exists; callers that need the file
        // must check it themselves, as ValidateContentPack does.
        if (File.Exists(xlsmPath))
        {
            return xlsmPath;
        }

        return Path.Combine(packPath, "projects", projectId, "workbook-template.xlsx");
    }

    /// <summary>
    /// Validates the integrity of a content pack by checking for required files and
    /// verifying that all references resolve correctly.
    /// </summary>
    /// <param name="packPath">Absolute path to the content pack root directory.</param>
    /// <param name="errors">Output list of validation error messages (empty if valid).</param>
    /// <returns><c>true</c> if the content pack is valid; <c>false</c> otherwise.</returns>
    public bool ValidateContentPack(string packPath, out List<string> errors)
    {
        // The list is assigned before any early return so callers always get a non-null list, even
        // when validation stops at the first check.
        errors = new List<string>();

        if (string.IsNullOrWhiteSpace(packPath))
        {
            errors.Add("Content pack path is null or empty.");
            return false;
        }

        // The first four checks stop at once, because nothing further can be read without a
        // readable manifest; from the exam loop on, errors are collected and checking continues.
        if (!Directory.Exists(packPath))
        {
            errors.Add($"Content pack directory does not exist: '{packPath}'.");
            return false;
        }

        // Check manifest
        var manifestPath = Path.Combine(packPath, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            errors.Add("manifest.json not found in content pack root.");
            return false;
        }

        ContentPackManifest? manifest;
        try
        {
            var manifestJson = File.ReadAllText(manifestPath);
            manifest = JsonConvert.DeserializeObject<ContentPackManifest>(manifestJson, JsonSettings);
            if (manifest == null)
            {
                errors.Add("manifest.json deserialized to null.");
                return false;
            }
        }
        catch (Exception ex)
        {
            errors.Add($"Failed to parse manifest.json: {ex.Message}");
            return false;
        }

        // Validate all exam definitions exist
        if (manifest.ExamIds != null)
        {
            // A missing ExamIds list is not an error, so a manifest with no exams validates as
            // true.
            foreach (var examId in manifest.ExamIds)
            {
                var examPath = Path.Combine(packPath, "exams", examId, "exam.json");
                if (!File.Exists(examPath))
                {
                    errors.Add($"Exam definition file not found: '{examPath}'.");
                    // Each failure skips only the current exam, so one report can list problems
                    // from every exam in the pack.
                    continue;
                }

                ExamDefinition? exam;
                try
                {
                    var examJson = File.ReadAllText(examPath);
                    exam = JsonConvert.DeserializeObject<ExamDefinition>(examJson, JsonSettings);
                    if (exam == null)
                    {
                        errors.Add($"Exam definition '{examId}' deserialized to null.");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"Failed to parse exam definition '{examId}': {ex.Message}");
                    continue;
                }

                // Validate project references
                if (exam.ProjectIds != null)
                {
                    // A project shared by several exams is checked once per exam that lists it, so
                    // its errors can appear more than once.
                    foreach (var projectId in exam.ProjectIds)
                    {
                        var projectJsonPath = Path.Combine(packPath, "projects", projectId, "project.json");
                        if (!File.Exists(projectJsonPath))
                        {
                            errors.Add($"Project definition file not found: '{projectJsonPath}'.");
                            continue;
                        }

                        try
                        {
                            var projectJson = File.ReadAllText(projectJsonPath);
                            // Unlike LoadProjectDefinition, any exception here, including an
                            // unknown validator type, becomes an error message instead of being
                            // thrown.
                            var project = JsonConvert.DeserializeObject<ProjectDefinition>(projectJson, JsonSettings);
                            if (project == null)
                            {
                                errors.Add($"Project definition '{projectId}' deserialized to null.");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Failed to parse project definition '{projectId}': {ex.Message}");
                            continue;
                        }

                        // Check workbook template exists
                        var templatePath = GetWorkbookTemplatePath(packPath, projectId);
                        // GetWorkbookTemplatePath falls back to the .xlsx name, so when neither
                        // template exists the message names the .xlsx path.
                        if (!File.Exists(templatePath))
                        {
                            errors.Add($"Workbook template not found: '{templatePath}'.");
                        }
                    }
                }
            }
        }

        // True only when nothing was added; every failure above adds exactly one message before
        // skipping ahead.
        return errors.Count == 0;
    }
}
