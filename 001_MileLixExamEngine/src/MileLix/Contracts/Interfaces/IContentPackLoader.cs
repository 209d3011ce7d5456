using System.Collections.Generic;

namespace MileLix.Contracts.Interfaces;

/// <summary>
/// Reads exam content packs from disk, including manifests, definitions, and workbook templates.
/// </summary>
public interface IContentPackLoader
{
    /// <summary>
    /// Loads the manifest from a content pack directory.
    /// </summary>
    DTOs.ContentPackManifest LoadManifest(string packPath);

    /// <summary>
    /// Loads an exam definition by exam id.
    /// </summary>
    DTOs.ExamDefinition LoadExamDefinition(string packPath, string examId);

    /// <summary>
    /// Loads a project definition by project id.
    /// </summary>
    DTOs.ProjectDefinition LoadProjectDefinition(string packPath, string projectId);

    /// <summary>
    /// Gets the workbook template path for a given project.
    /// </summary>
    string GetWorkbookTemplatePath(string packPath, string projectId);

    /// <summary>
    /// Validates that a content pack contains all required files and is well-formed.
    /// </summary>
    bool ValidateContentPack(string packPath, out List<string> errors);
}
