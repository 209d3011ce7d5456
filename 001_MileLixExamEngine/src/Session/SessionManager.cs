/*
 * Keeps each exam attempt's files in its own folder under the user's local application data, named
 * by a random id. CreateSession builds the session with one empty entry per exam project and
 * writes it at once as session.json. LoadSessionState reads that same file back, so both depend on
 * the same path and serializer settings. CopyWorkbookTemplate and ResetProject put a template
 * copy, named after the project, in that folder. CleanupSession deletes the whole folder,
 * workbooks and state file included, and every path passes through GetWorkingDirectory, which
 * rejects blank ids.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Session
{
    public class SessionManager
    {
        private static readonly string SessionRootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileLix", "Sessions");

        /// <summary>
        /// Save and load share these settings, so null properties such as a project's Result are
        /// left out of session.json until they are set.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        public ExamSession CreateSession(ExamDefinition exam, ExamMode mode)
        {
            if (exam == null)
                throw new ArgumentNullException(nameof(exam));

            // The "N" format gives 32 hex digits with no hyphens, which works as a folder name;
            // the attempt id comes from a separate Guid.
            var sessionId = Guid.NewGuid().ToString("N");
            var attemptId = Guid.NewGuid().ToString("N");
            var workingDirectory = GetWorkingDirectory(sessionId);

            Directory.CreateDirectory(workingDirectory);

            var projectSessions = new System.Collections.Generic.List<ProjectSession>();
            // A null ProjectIds list gives a session with no project entries instead of an
            // exception, and a duplicate id gets its own entry.
            if (exam.ProjectIds != null)
            {
                foreach (var projectId in exam.ProjectIds)
                {
                    var projectSession = new ProjectSession
                    {
                        ProjectId = projectId,
                        WorkingWorkbookPath = null,
                        TaskStatuses = new System.Collections.Generic.Dictionary<int, Contracts.Enums.TaskStatus>(),
                        IsGraded = false,
                        Result = null
                    };
                    projectSessions.Add(projectSession);
                }
            }

            // The session starts at the first task of the first project, with StartedAt in UTC;
            // for example, a TimeLimitSeconds of 3000 gives 50 minutes remaining.
            var session = new ExamSession
            {
                SessionId = sessionId,
                AttemptId = attemptId,
                ExamId = exam.ExamId,
                Mode = mode,
                CurrentProjectIndex = 0,
                CurrentTaskIndex = 0,
                TimeRemaining = TimeSpan.FromSeconds(exam.TimeLimitSeconds),
                ProjectSessions = projectSessions,
                StartedAt = DateTime.UtcNow
            };

            // The session is saved before it is returned, so a caller can reload it by id straight
            // away.
            SaveSessionState(session);

            return session;
        }

        public string GetWorkingDirectory(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentNullException(nameof(sessionId));

            return Path.Combine(SessionRootPath, sessionId);
        }

        public string CopyWorkbookTemplate(string templatePath, string sessionId, string projectId)
        {
            if (string.IsNullOrWhiteSpace(templatePath))
                throw new ArgumentNullException(nameof(templatePath));

            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentNullException(nameof(sessionId));

            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            if (!File.Exists(templatePath))
                throw new FileNotFoundException("Workbook template not found.", templatePath);

            var workingDirectory = GetWorkingDirectory(sessionId);
            Directory.CreateDirectory(workingDirectory);

            // Copy the template to the session working directory, keeping its extension
            var extension = Path.GetExtension(templatePath);
            // For example, template "t.xlsm" and project "P1" give P1.xlsm. The copy overwrites
            // any earlier one, which is how ResetProject restores the template.
            var destinationFileName = projectId + extension;
            var destinationPath = Path.Combine(workingDirectory, destinationFileName);

            File.Copy(templatePath, destinationPath, true);

            return destinationPath;
        }

        public void SaveSessionState(ExamSession session)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            var workingDirectory = GetWorkingDirectory(session.SessionId);
            // Creating the folder on every save means a session whose folder was removed can still
            // be written; CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(workingDirectory);

            var stateFilePath = Path.Combine(workingDirectory, "session.json");
            var json = JsonConvert.SerializeObject(session, JsonSettings);
            File.WriteAllText(stateFilePath, json);
        }

        public ExamSession LoadSessionState(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentNullException(nameof(sessionId));

            var workingDirectory = GetWorkingDirectory(sessionId);
            var stateFilePath = Path.Combine(workingDirectory, "session.json");

            if (!File.Exists(stateFilePath))
                throw new FileNotFoundException($"Session state file not found for session '{sessionId}'.", stateFilePath);

            var json = File.ReadAllText(stateFilePath);
            var session = JsonConvert.DeserializeObject<ExamSession>(json, JsonSettings);

            // If the JSON deserializes to null, the method throws InvalidOperationException
            // instead of returning null.
            if (session == null)
                throw new InvalidOperationException($"Failed to deserialize session state for session '{sessionId}'.");

            return session;
        }

        public void CleanupSession(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentNullException(nameof(sessionId));

            var workingDirectory = GetWorkingDirectory(sessionId);

            // A missing folder counts as already cleaned up. Only an IOException from the
            // recursive delete is rewrapped, and the new message includes the folder path.
            if (Directory.Exists(workingDirectory))
            {
                try
                {
                    Directory.Delete(workingDirectory, true);
                }
                catch (IOException ex)
                {
                    throw new InvalidOperationException($"Failed to clean up session directory '{workingDirectory}': {ex.Message}", ex);
                }
            }
        }

        public string ResetProject(string sessionId, string projectId, string templatePath)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentNullException(nameof(sessionId));

            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            if (string.IsNullOrWhiteSpace(templatePath))
                throw new ArgumentNullException(nameof(templatePath));

            // A reset is a fresh template copy over the working copy; session.json is left alone,
            // so the task statuses stored there are unchanged.
            return CopyWorkbookTemplate(templatePath, sessionId, projectId);
        }
    }
}
