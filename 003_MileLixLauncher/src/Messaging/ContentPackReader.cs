using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MileLix.Launcher.Messaging
{
    // Discovers exams inside modular content packs: <contentPacksRoot>/<pack>/ { manifest.json, exams/<examId>/{exam.json,
    // projects/<projectId>/{ project.json, <workbook>.xlsm } } }.
    //
    // Exam JSON keys:    examId, title, timeLimitSeconds, maxScore, passingScore, domainWeights{domainId:weight},
    //                    projectIds[], certificationCode(optional, else the pack's).
    // Project JSON keys: projectId, title, scenario, workbookTemplate, tasks[{taskId,taskNumber,instruction,domain,
    //                    difficulty,validators[{validatorId,type,target,expected,points,allowPartialCredit,description}],
    //                    solution?{summary,steps,formulaAnswer,navigationPath}}],
    //                    appSettingsBaseline?, auxiliaryWorkbooks?[file …], sourceFiles?[file …].

    /// <summary>
    /// Reads exam content from the modular content packs on disk. Each pack folder holds a
    /// manifest.json plus exams/&lt;examId&gt;/{exam.json, projects/&lt;projectId&gt;/{project.json, workbook}}; the reader
    /// discovers them at runtime and builds exam and session payloads from them.
    /// </summary>
    internal class ContentPackReader
    {
        /// <summary>
        /// Environment variable for owner preview. When set to "1", discovery also includes hidden release-candidate
        /// packs (manifest "hidden": true with "releaseCandidate": true) so the owner can preview them before publishing.
        /// </summary>
        internal const string PreviewVariable = "CERTREADY_PREVIEW";

        internal static bool PreviewEnabled
        {
            // Preview turns on only for exactly "1" after trimming; "true" or "yes" leave it off.
            get { return string.Equals(Environment.GetEnvironmentVariable(PreviewVariable)?.Trim(), "1", StringComparison.Ordinal); }
        }

        private readonly string _contentPacksRoot;
        private List<object> _discovered;
        private string _discoveredFingerprint;

        public ContentPackReader(string contentPacksRoot)
        {
            // A null root is rejected at construction, so every scan has a folder to read.
            _contentPacksRoot = contentPacksRoot ?? throw new ArgumentNullException(nameof(contentPacksRoot));
        }

        /// <summary>The content-packs folder this reader scans (diagnostics and support tooling).</summary>
        public string ContentPacksDir => _contentPacksRoot;

        // examId -> parsed exam.json (with "_projectsDir" / "_packDir" appended for discovery).
        private readonly Dictionary<string, JObject> _examCache = new Dictionary<string, JObject>();

        // examId -> fully built object tree, so it can be returned without being rebuilt.
        private readonly Dictionary<string, object> _builtExams = new Dictionary<string, object>();

        // examId -> load error message, so discovery can exclude broken exams and LoadExam can explain why.
        private readonly Dictionary<string, string> _excludedExams = new Dictionary<string, string>();

        // Project-level additions, keyed by examId|projectId so sessions can use them.
        private readonly Dictionary<string, JObject> _appSettingsBaselines = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<string>> _auxiliaryWorkbooks = new Dictionary<string, List<string>>();

        /// <summary>
        /// Scans the content-packs folder and returns one exam entry per discoverable exam:
        /// { examId, title, packName, certificationCode } where packName comes from the pack manifest and certificationCode from
        /// exam.json when present, else the pack manifest.
        /// </summary>
        public List<object> DiscoverExams()
        {
            string fingerprint = Fingerprint();
            // The cached list is reused only when both fingerprints exist and match. A copy is
            // returned so callers cannot change the cached list.
            if (fingerprint != null && _discovered != null && fingerprint == _discoveredFingerprint)
                return new List<object>(_discovered);

            // Cleared before rescanning, so a scan that throws cannot leave an old list paired
            // with a new fingerprint.
            _discovered = null;
            _discoveredFingerprint = null;

            List<object> result = new List<object>();
            // A rescan cannot leave stale validation errors or stale exam objects behind.
            _examCache.Clear();
            _builtExams.Clear();
            _excludedExams.Clear();
            _appSettingsBaselines.Clear();
            _auxiliaryWorkbooks.Clear();
            _sourceFiles.Clear();

            string[] packDirs;
            try
            {
                packDirs = SortedDirectories(_contentPacksRoot);
            }
            catch (Exception ex)
            {
                // When the root cannot be listed, discovery returns an empty list instead of
                // throwing.
                System.Diagnostics.Trace.TraceError($"[ContentPack] Cannot read the content-packs folder '{_contentPacksRoot}': {ex.Message}");
                return result;
            }

            foreach (string packDir in packDirs)
            {
                try
                {
                    DiscoverPack(packDir, result);
                }
                catch (Exception ex)
                {
                    // A broken manifest skips only its own pack; the other packs are still
                    // discovered.
                    System.Diagnostics.Trace.TraceError($"[ContentPack] Content pack '{Path.GetFileName(packDir)}' was skipped: {ex.Message}");
                }
            }

            // A null fingerprint means the tree could not be read. The result is then not cached,
            // and the next call rescans.
            if (fingerprint != null)
            {
                _discovered = new List<object>(result);
                _discoveredFingerprint = fingerprint;
            }

            return result;
        }

        /// <summary>
        /// A stable signature of the content-packs folder tree (every file's path, size and last-write time, ordered),
        /// or null when it cannot be computed — meaning "never reuse a cached discovery".
        /// </summary>
        private string Fingerprint()
        {
            try
            {
                DirectoryInfo root = new DirectoryInfo(_contentPacksRoot);
                if (!root.Exists)
                    return null;
                FileInfo[] files = root.GetFiles("*", SearchOption.AllDirectories);
                // An ordinal sort makes the fingerprint independent of the order in which the file
                // system lists files.
                Array.Sort(files, (a, b) => string.CompareOrdinal(a.FullName, b.FullName));
                // The preview setting participates in the fingerprint: flipping the owner preview (environment)
                // must rescan, or a stale cached pack list could be returned.
                var sb = new System.Text.StringBuilder(PreviewEnabled ? "preview\n" : "default\n", 64 + files.Length * 160);
                // Each file adds "path|length|ticks". Renaming, resizing or touching any file
                // changes the fingerprint and forces a rescan.
                foreach (FileInfo fi in files)
                    sb.Append(fi.FullName).Append('|').Append(fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .Append('|').Append(fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                return sb.ToString();
            }
            catch (Exception)
            {
                return null; // Transient IO problem: discover fresh and surface whatever error occurs.
            }
        }

        /// <summary>
        /// Reads one pack's manifest.json (hidden release-candidate packs are skipped unless owner preview is enabled),
        /// builds every exam folder under its exams/ directory, appends each one that builds to <paramref name="result"/>,
        /// and caches the parsed exam.json + projects directory under the exam id. An exam that fails to build is
        /// excluded with its error recorded.
        /// </summary>
        private void DiscoverPack(string packDir, List<object> result)
        {
            string manifestFile = Path.Combine(packDir, "manifest.json");
            if (!File.Exists(manifestFile))
                return;

            JObject manifest = JObject.Parse(File.ReadAllText(manifestFile));
            if (manifest.Value<bool?>("hidden") == true)
            {
                // Hidden content stays invisible unless it is a release candidate and owner preview is enabled.
                JToken releaseCandidate = manifest["releaseCandidate"];
                // releaseCandidate must be a real JSON boolean true. A string "true" or the number
                // 1 keeps the pack hidden even with preview on.
                if (releaseCandidate == null || releaseCandidate.Type != JTokenType.Boolean || !(bool)releaseCandidate || !PreviewEnabled)
                    return;
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Owner preview ({PreviewVariable}=1): offering the hidden release-candidate pack '{Path.GetFileName(packDir)}'");
            }
            string packName = manifest.Value<string>("packName") ?? Path.GetFileName(packDir);
            string packCode = manifest.Value<string>("certificationCode");
            string examsDir = Path.Combine(packDir, "exams");
            if (!Directory.Exists(examsDir))
                return;

            foreach (string examDir in SortedDirectories(examsDir))
            {
                string examFile = Path.Combine(examDir, "exam.json");
                if (!File.Exists(examFile))
                    continue;
                string examId = null;
                try
                {
                    JObject exam = JObject.Parse(File.ReadAllText(examFile));
                    examId = exam.Value<string>("examId");
                    if (string.IsNullOrEmpty(examId))
                        throw new InvalidDataException("exam.json has no examId");
                    // With duplicate exam ids, the first pack in sorted folder order wins. Later
                    // copies are skipped without an error entry, so the loaded exam stays valid
                    // and selectable.
                    if (_examCache.ContainsKey(examId))
                    {
                        System.Diagnostics.Trace.TraceWarning($"[ContentPack] Duplicate examId '{examId}' in {examFile} — skipped (already loaded from another pack)");
                        continue;
                    }
                    // These underscore keys live only in the cached exam JSON. BuildExam reads
                    // _projectsDir from here.
                    exam["_projectsDir"] = Path.Combine(examDir, "projects");
                    exam["_packDir"] = packDir;
                    _examCache[examId] = exam;
                    // Build (validate) the exam NOW: an exam with any structural problem is treated exactly like a
                    // missing exam — left out of the list with a precise error — instead of appearing selectable and
                    // failing only at launch.
                    BuildExam(examId);
                    result.Add(new
                    {
                        examId,
                        title = exam.Value<string>("title"),
                        packName,
                        certificationCode = exam.Value<string>("certificationCode") ?? packCode
                    });
                }
                catch (Exception ex)
                {
                    // When examId could not be read, nothing was cached for this exam, so the log
                    // is the only record of the failure.
                    string where = examId ?? examFile;
                    if (examId != null)
                    {
                        // This undoes everything BuildExam may have stored, so a failed exam
                        // leaves no partial cache entries, baselines, workbooks or source files
                        // behind.
                        _examCache.Remove(examId);
                        _builtExams.Remove(examId);
                        _excludedExams[examId] = ex.Message;
                        RemoveExamEntries(examId);
                    }
                    System.Diagnostics.Trace.TraceError($"[ContentPack] Exam '{where}' (pack '{Path.GetFileName(packDir)}') excluded from discovery: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the exam object tree with { examId, title, passingScore, maxScore, timeLimitSeconds,
        /// projects[{ id, number, title, scenario, tasks[{ id, number, title, description, domain,
        /// points, difficulty, validators, solution }], workbookTemplatePath }], domains[{ domainId, name, weight }] }.
        /// The result is cached: a given exam id always resolves to the same tree, and a built tree is never mutated.
        /// </summary>
        public object LoadExam(string examId)
        {
            if (string.IsNullOrEmpty(examId))
                throw new FileNotFoundException("No exam id was given.");

            if (_builtExams.TryGetValue(examId, out object cached))
                return cached;

            // A rescan clears every cache, including built trees of other exams, so those exams
            // get rebuilt on their next request.
            if (!_examCache.ContainsKey(examId))
                DiscoverExams(); // Indexes every pack (and caches each exam + its discovered directory).

            if (_builtExams.TryGetValue(examId, out cached))
                return cached;

            // A failed exam reports its stored validation error instead of "not found".
            if (_excludedExams.TryGetValue(examId, out string error))
                throw new InvalidDataException($"Exam '{examId}' failed validation: {error}");

            if (!_examCache.ContainsKey(examId))
                throw new FileNotFoundException($"Exam '{examId}' not found in content packs.");

            // After a discovery, every cached exam is either built or removed, so this line is
            // only a fallback.
            return BuildExam(examId);
        }

        /// <summary>
        /// The project's appSettingsBaseline as a fresh object tree, or null when the project has none.
        /// </summary>
        public JObject GetAppSettingsBaseline(string examId, string projectId)
        {
            if (string.IsNullOrEmpty(examId) || string.IsNullOrEmpty(projectId))
                return null;
            JObject result;
            // The exam is loaded only when it has not been built yet. If it is built and this
            // project declares no baseline, the result stays null without a reload.
            if (!_appSettingsBaselines.TryGetValue(ProjectKey(examId, projectId), out result) && !_builtExams.ContainsKey(examId))
            {
                // Load or validation failures become null here instead of propagating to the
                // caller.
                try { LoadExam(examId); } catch { return null; }
                _appSettingsBaselines.TryGetValue(ProjectKey(examId, projectId), out result);
            }
            // A deep copy keeps callers from mutating the cached baseline that later sessions
            // reuse.
            return result == null ? null : (JObject)result.DeepClone();
        }

        /// <summary>
        /// The project's auxiliaryWorkbooks as full paths — existing .xlsx/.xlsm files alongside the student's template.
        /// Empty when the project declares none.
        /// </summary>
        public List<string> GetAuxiliaryWorkbooks(string examId, string projectId)
        {
            if (string.IsNullOrEmpty(examId) || string.IsNullOrEmpty(projectId))
                return new List<string>();
            List<string> result;
            if (!_auxiliaryWorkbooks.TryGetValue(ProjectKey(examId, projectId), out result) && !_builtExams.ContainsKey(examId))
            {
                try { LoadExam(examId); } catch { return new List<string>(); }
                _auxiliaryWorkbooks.TryGetValue(ProjectKey(examId, projectId), out result);
            }
            // A new list is returned so callers cannot alter the cached list.
            return result == null ? new List<string>() : new List<string>(result);
        }

        private static string ProjectKey(string examId, string projectId)
        {
            // For example, exam "ex1" and project "p2" give the key "ex1|p2".
            return examId + "|" + projectId;
        }

        private void RemoveExamEntries(string examId)
        {
            // The prefix includes the separator, so removing "ex1" leaves keys of "ex10"
            // untouched.
            string prefix = examId + "|";
            foreach (string key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_appSettingsBaselines.Keys, k => k.StartsWith(prefix, StringComparison.Ordinal))))
                _appSettingsBaselines.Remove(key);
            foreach (string key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_auxiliaryWorkbooks.Keys, k => k.StartsWith(prefix, StringComparison.Ordinal))))
                _auxiliaryWorkbooks.Remove(key);
            foreach (string key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_sourceFiles.Keys, k => k.StartsWith(prefix, StringComparison.Ordinal))))
                _sourceFiles.Remove(key);
        }

        private object BuildExam(string examId)
        {
            JObject exam = _examCache[examId];
            // A missing projectIds array is treated as empty and rejected just below.
            string[] projectIds = exam["projectIds"]?.ToObject<string[]>() ?? Array.Empty<string>();
            if (projectIds.Length == 0)
                throw new InvalidDataException("exam.json lists no projects (projectIds is empty)");

            string projectsDir = exam.Value<string>("_projectsDir");
            if (string.IsNullOrEmpty(projectsDir) || !Directory.Exists(projectsDir))
                throw new InvalidDataException($"the projects folder is missing: {projectsDir}");
            Dictionary<string, double> domainWeights =
                exam["domainWeights"]?.ToObject<Dictionary<string, double>>() ?? new Dictionary<string, double>();

            // Index project directories by their project.json projectId.
            Dictionary<string, ProjectFile> projectDirs = IndexProjects(projectsDir);

            List<object> projectList = new List<object>();
            Dictionary<string, JObject> baselines = new Dictionary<string, JObject>();
            Dictionary<string, List<string>> workbookLists = new Dictionary<string, List<string>>();
            // Within one exam, each auxiliary file name may belong to only one project. Names are
            // compared ignoring case, so "Data.xlsx" and "data.xlsx" clash.
            var workbookOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sourceLists = new Dictionary<string, List<string>>();
            var sourceOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Project numbers are 1-based and follow the projectIds order in exam.json, not the
            // folder order.
            int projectNumber = 1;
            foreach (string projectId in projectIds)
            {
                if (string.IsNullOrEmpty(projectId) || !projectDirs.TryGetValue(projectId, out ProjectFile proj))
                    throw new InvalidDataException($"project '{projectId}' listed in exam.json was not found under {projectsDir}");
                JObject baseline;
                List<string> auxiliary, sources;
                projectList.Add(LoadProject(proj.Path, proj.Json, projectId, projectNumber, out baseline, out auxiliary, out sources));
                if (baseline != null)
                    baselines[projectId] = baseline;
                if (sources.Count > 0)
                {
                    foreach (string source in sources)
                    {
                        string file = Path.GetFileName(source);
                        if (sourceOwners.TryGetValue(file, out string sourceOwner))
                            throw new InvalidDataException($"source file '{file}' is declared by projects '{sourceOwner}' and '{projectId}'; each project needs its own file name");
                        sourceOwners[file] = projectId;
                    }
                    sourceLists[projectId] = sources;
                }
                if (auxiliary.Count > 0)
                {
                    foreach (string workbook in auxiliary)
                    {
                        string file = Path.GetFileName(workbook);
                        if (workbookOwners.TryGetValue(file, out string workbookOwner))
                            throw new InvalidDataException($"auxiliary workbook '{file}' is declared by projects '{workbookOwner}' and '{projectId}'; each project needs its own file name");
                        workbookOwners[file] = projectId;
                    }
                    workbookLists[projectId] = auxiliary;
                }
                projectNumber++;
            }

            // Domains come out in the order of the domainWeights object. Display names come from
            // the domain catalog.
            var domains = System.Linq.Enumerable.Select(domainWeights, kvp =>
                new { domainId = kvp.Key, name = MileLix.Contracts.DomainCatalog.DisplayName(kvp.Key), weight = kvp.Value }).ToArray();

            var built = new
            {
                examId,
                title = exam.Value<string>("title"),
                passingScore = exam.Value<int>("passingScore"),
                maxScore = exam.Value<int>("maxScore"),
                timeLimitSeconds = exam.Value<int>("timeLimitSeconds"),
                projects = projectList.ToArray(),
                domains = domains
            };

            // The caches are filled only after every project has built, so a throw earlier in this
            // method stores nothing. RemoveExamEntries first drops entries for projects that no
            // longer declare them.
            _builtExams[examId] = built;
            RemoveExamEntries(examId);
            foreach (var kv in baselines)
                _appSettingsBaselines[ProjectKey(examId, kv.Key)] = kv.Value;
            foreach (var kv in workbookLists)
                _auxiliaryWorkbooks[ProjectKey(examId, kv.Key)] = kv.Value;
            foreach (var kv in sourceLists)
                _sourceFiles[ProjectKey(examId, kv.Key)] = kv.Value;
            return built;
        }

        // Source files per project, keyed by examId|projectId.
        private readonly Dictionary<string, List<string>> _sourceFiles = new Dictionary<string, List<string>>();

        /// <summary>
        /// The project's sourceFiles as full paths — plain non-workbook reference files (CSV exports and such).
        /// Empty when the project declares none.
        /// </summary>
        public List<string> GetSourceFiles(string examId, string projectId)
        {
            if (string.IsNullOrEmpty(examId) || string.IsNullOrEmpty(projectId))
                return new List<string>();
            List<string> result;
            if (!_sourceFiles.TryGetValue(ProjectKey(examId, projectId), out result) && !_builtExams.ContainsKey(examId))
            {
                try { LoadExam(examId); } catch { return new List<string>(); }
                _sourceFiles.TryGetValue(ProjectKey(examId, projectId), out result);
            }
            return result == null ? new List<string>() : new List<string>(result);
        }

        // --- helpers ------------------------------------------------------

        /// <summary>Direct subdirectories of <paramref name="path"/>, ordinal-ignore-case sorted for deterministic order.</summary>
        private static string[] SortedDirectories(string path)
        {
            string[] dirs = Directory.GetDirectories(path);
            // Sorting makes duplicate resolution repeatable: the first folder in this order wins.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            return dirs;
        }

        // project.json path + parsed JSON, so LoadProject can reuse the JSON IndexProjects already parsed.
        private sealed class ProjectFile
        {
            public string Path;
            public JObject Json;
        }

        private static Dictionary<string, ProjectFile> IndexProjects(string projectsDir)
        {
            Dictionary<string, ProjectFile> index = new Dictionary<string, ProjectFile>();
            foreach (string dir in SortedDirectories(projectsDir))
            {
                string projectFile = Path.Combine(dir, "project.json");
                if (!File.Exists(projectFile))
                    continue;
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(projectFile));
                    string id = json.Value<string>("projectId");
                    if (string.IsNullOrEmpty(id))
                    {
                        System.Diagnostics.Trace.TraceWarning($"[ContentPack] {projectFile} has no projectId — ignored");
                        continue;
                    }
                    if (index.ContainsKey(id))
                    {
                        System.Diagnostics.Trace.TraceWarning($"[ContentPack] Duplicate projectId '{id}' in {projectFile} — ignored");
                        continue;
                    }
                    index[id] = new ProjectFile { Path = projectFile, Json = json };
                }
                catch (Exception ex)
                {
                    // An unreadable project.json is only logged. The exam fails later only if it
                    // lists that project.
                    System.Diagnostics.Trace.TraceError($"[ContentPack] {projectFile} could not be read: {ex.Message}");
                }
            }
            return index;
        }

        /// <summary>Builds one project payload: resolves its workbook template, auxiliary workbooks, source files,
        /// tasks with their validators and solutions, and its appSettingsBaseline.</summary>
        private object LoadProject(string projectPath, JObject proj, string projectId, int number, out JObject appSettingsBaseline, out List<string> auxiliaryWorkbooks, out List<string> sourceFiles)
        {
            // The file is re-read only when the caller passes no parsed JSON.
            if (proj == null)
                proj = JObject.Parse(File.ReadAllText(projectPath));
            string projectDir = Path.GetDirectoryName(projectPath);

            string templatePath = ResolveWorkbookTemplate(proj, projectDir, projectId);
            if (string.IsNullOrEmpty(templatePath))
                throw new InvalidDataException($"project '{projectId}' has no workbook template (.xlsx/.xlsm) in {projectDir}");

            // Optional additions: auxiliaryWorkbooks — existing .xlsx/.xlsm files alongside the student's template;
            // sourceFiles — plain non-workbook reference files (CSV exports and such).
            auxiliaryWorkbooks = ReadAuxiliaryWorkbooks(proj, projectDir, projectId, templatePath);
            sourceFiles = ReadSourceFiles(proj, projectDir, projectId, templatePath, auxiliaryWorkbooks);

            // pointsTotal is the sum of validator points; the solution block rides along only when the pack provides one.
            List<object> tasks = new List<object>();
            if (proj["tasks"] is JArray rawTasks)
            {
                foreach (JToken task in rawTasks)
                {
                    string taskId = task.Value<string>("taskId");
                    string instruction = task.Value<string>("instruction") ?? "";
                    int pointsTotal = 0;
                    // Validators without points count as 0.
                    if (task["validators"] is JArray valArray)
                        foreach (JToken v in valArray)
                            pointsTotal += v.Value<int>("points");

                    object solution = null;
                    if (task["solution"] is JObject sol)
                    {
                        solution = new
                        {
                            summary = sol.Value<string>("summary") ?? "",
                            steps = sol["steps"]?.ToObject<string[]>() ?? Array.Empty<string>(),
                            formulaAnswer = sol.Value<string>("formulaAnswer"),
                            navigationPath = sol.Value<string>("navigationPath")
                        };
                    }

                    var validators = new List<object>();
                    if (task["validators"] is JArray validatorTokens)
                    {
                        foreach (JToken v in validatorTokens)
                        {
                            string vType = v.Value<string>("type");
                            // One unknown validator type fails the whole exam, which excludes it
                            // from discovery.
                            if (!IsKnownValidatorType(vType))
                                throw new InvalidDataException(
                                    $"task '{taskId}' in project '{projectId}' uses unknown validator type '{vType}'. "
                                    + $"Valid types: {string.Join(", ", Enum.GetNames(typeof(MileLix.Contracts.Enums.ValidatorType)))}");
                            validators.Add(new
                            {
                                validatorId = v.Value<string>("validatorId"),
                                type = vType,
                                target = v["target"] ?? JObject.Parse("{}"),
                                expected = v["expected"] ?? JObject.Parse("{}"),
                                points = v.Value<int>("points"),
                                allowPartialCredit = v.Value<bool>("allowPartialCredit"),
                                description = v.Value<string>("description")
                            });
                        }
                    }

                    tasks.Add(new
                    {
                        id = taskId,
                        number = task.Value<int>("taskNumber"),
                        title = instruction.Length > 60 ? instruction.Substring(0, 57) + "..." : instruction,
                        description = instruction,
                        domain = task.Value<string>("domain"),
                        points = pointsTotal,
                        difficulty = task.Value<string>("difficulty"),
                        validators = validators.ToArray(),
                        solution = solution
                    });
                }
            }

            appSettingsBaseline = ReadAppSettingsBaseline(proj, projectId);

            return new
            {
                id = projectId,
                number = number,
                title = proj.Value<string>("title"),
                scenario = proj.Value<string>("scenario"),
                tasks = tasks.ToArray(),
                workbookTemplatePath = templatePath
            };
        }

        /// <summary>
        /// The project's declared workbookTemplate when that file exists; otherwise workbook-template.xlsm, then
        /// workbook-template.xlsx, then the first .xlsm, else the first .xlsx, in the project folder (each ordinal-ignore-case,
        /// auxiliaryWorkbooks excluded). Fallbacks warn; null means no template exists (the project cannot build).
        /// </summary>
        private static string ResolveWorkbookTemplate(JObject proj, string projectDir, string projectId)
        {
            string declared = proj.Value<string>("workbookTemplate");
            string fileName;
            if (!string.IsNullOrEmpty(declared))
            {
                // Only the file name part is used, so a declared "sub/book.xlsm" resolves to
                // book.xlsm in the project folder itself.
                fileName = Path.GetFileName(declared);
                string declaredPath = Path.Combine(projectDir, fileName);
                if (File.Exists(declaredPath))
                    return declaredPath;
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': workbookTemplate '{declared}' not found in {projectDir} — trying fallbacks");
            }
            else
            {
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': project.json has no workbookTemplate field — trying fallbacks");
            }

            // Fallback preference: a macro-enabled workbook over a plain one.
            foreach (string preferred in new[] { "workbook-template.xlsm", "workbook-template.xlsx" })
            {
                string preferredPath = Path.Combine(projectDir, preferred);
                if (File.Exists(preferredPath))
                {
                    System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': using fallback template {preferred}");
                    return preferredPath;
                }
            }

            // Auxiliary workbooks live in the same folder but must never win the fallback just because they would sort first.
            var auxiliaryNames = new HashSet<string>(proj["auxiliaryWorkbooks"] is JArray auxArr
                ? System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(auxArr, t => t.Type == JTokenType.String), t => (string)t)
                : System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Every .xlsm candidate comes before any .xlsx, and each group is sorted by name
            // ignoring case.
            var anyWorkbook = System.Linq.Enumerable.OrderBy(Directory.GetFiles(projectDir, "*.xlsm"), f => f, StringComparer.OrdinalIgnoreCase)
                .Concat(System.Linq.Enumerable.OrderBy(Directory.GetFiles(projectDir, "*.xlsx"), f => f, StringComparer.OrdinalIgnoreCase))
                .FirstOrDefault(f => !auxiliaryNames.Contains(Path.GetFileName(f)));
            if (anyWorkbook != null)
            {
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': using the first workbook found as its template: {Path.GetFileName(anyWorkbook)}");
                return anyWorkbook;
            }

            return null;
        }

        /// <summary>
        /// Resolves the project's optional auxiliaryWorkbooks list to full paths. Entries are plain file names of
        /// existing .xlsx/.xlsm files in the project folder — separators, paths, non-workbook formats, the project's
        /// own template, duplicates and missing files each fail with their own precise error.
        /// </summary>
        private static List<string> ReadAuxiliaryWorkbooks(JObject proj, string projectDir, string projectId, string templatePath)
        {
            var result = new List<string>();
            JToken node = proj["auxiliaryWorkbooks"];
            if (node == null || node.Type == JTokenType.Null)
                return result;
            if (!(node is JArray list))
                throw new InvalidDataException($"project '{projectId}': auxiliaryWorkbooks must be a list of file names");
            string ownTemplate = Path.GetFileName(templatePath);
            foreach (JToken t in list)
            {
                string name = t.Type == JTokenType.String ? t.Value<string>() : null;
                // Comparing the name with GetFileName rejects path forms, and separators are also
                // checked directly, so every entry must name a file in the project folder.
                if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException($"project '{projectId}': auxiliaryWorkbooks entry {t.ToString(Formatting.None)} must be a plain file name");
                string ext = Path.GetExtension(name);
                if (!string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".xlsm", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"project '{projectId}': auxiliary workbook '{name}' must be an .xlsx or .xlsm file");
                if (string.Equals(name, ownTemplate, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"project '{projectId}': auxiliary workbook '{name}' is the project's own template");
                // Duplicates are detected ignoring case.
                if (result.Any(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"project '{projectId}': auxiliary workbook '{name}' is listed twice");
                string path = Path.Combine(projectDir, name);
                if (!File.Exists(path))
                    throw new InvalidDataException($"project '{projectId}': auxiliary workbook '{name}' was not found in {projectDir}");
                result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// Resolves the project's optional sourceFiles list (plain non-workbook reference files such as CSV exports)
        /// to full paths. Entries are plain file names of existing files in the project folder; separators, paths,
        /// duplicates, and workbook formats (template, auxiliaryWorkbooks, or any other .xlsx/.xlsm/.xlsb/.xls/.xltx/.xltm)
        /// fail with precise errors.
        /// </summary>
        private static List<string> ReadSourceFiles(JObject proj, string projectDir, string projectId, string templatePath, List<string> auxiliaryWorkbooks)
        {
            var result = new List<string>();
            JToken node = proj["sourceFiles"];
            if (node == null || node.Type == JTokenType.Null)
                return result;
            if (!(node is JArray list))
                throw new InvalidDataException($"project '{projectId}': sourceFiles must be a list of file names");
            string ownTemplate = Path.GetFileName(templatePath);
            foreach (JToken t in list)
            {
                string name = t.Type == JTokenType.String ? t.Value<string>() : null;
                // Unlike auxiliary workbooks, source files also reject "." and "..".
                if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException($"project '{projectId}': sourceFiles entry {t.ToString(Formatting.None)} must be a plain file name");
                // The template and auxiliary checks run before the extension check, so those
                // clashes get their more specific message.
                if (string.Equals(name, ownTemplate, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"project '{projectId}': source file '{name}' is the project's own template");
                if (auxiliaryWorkbooks.Any(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"project '{projectId}': source file '{name}' is also one of its auxiliary workbooks");
                string ext = Path.GetExtension(name);
                if (new[] { ".xlsx", ".xlsm", ".xlsb", ".xls", ".xltx", ".xltm" }.Any(w => string.Equals(ext, w, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"project '{projectId}': source file '{name}' is a workbook; list reference workbooks in auxiliaryWorkbooks");
                if (result.Any(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"project '{projectId}': source file '{name}' is listed twice");
                string path = Path.Combine(projectDir, name);
                if (!File.Exists(path))
                    throw new InvalidDataException($"project '{projectId}': source file '{name}' was not found in {projectDir}");
                result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// True when <paramref name="type"/> names a real ValidatorType. A numeric enum value does NOT count.
        /// The caller turns false into an error with the valid type list.
        /// </summary>
        private static bool IsKnownValidatorType(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return false;
            // Enum.TryParse would accept numeric strings like "3", so they are rejected here
            // first.
            if (int.TryParse(type, out _))
                return false;
            // IsDefined rejects values that parse but name no single member, such as a
            // comma-separated list of names.
            return Enum.TryParse(type, ignoreCase: true, out MileLix.Contracts.Enums.ValidatorType parsedType)
                && Enum.IsDefined(typeof(MileLix.Contracts.Enums.ValidatorType), parsedType);
        }

        /// <summary>
        /// The project.json appSettingsBaseline block, or null when absent or not an object. Problems found while
        /// parsing it are logged as warnings.
        /// </summary>
        private static JObject ReadAppSettingsBaseline(JObject proj, string projectId)
        {
            JToken node = proj["appSettingsBaseline"];
            if (node == null || node.Type == JTokenType.Null)
                return null;
            if (!(node is JObject block))
            {
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': appSettingsBaseline must be an object — ignored");
                return null;
            }
            var problems = new List<string>();
            // Problems are only warnings; the block is returned unchanged even when some are
            // found.
            ExamEnvironment.ParseProjectBaseline(block, problems);
            foreach (string problem in problems)
                System.Diagnostics.Trace.TraceWarning($"[ContentPack] Project '{projectId}': appSettingsBaseline: {problem}");
            return block;
        }

        // --- session builder ----------------------------------------------

        /// <summary>Creates a session object: { sessionId, examId, mode, startedUtc, timeLimitSeconds, currentProject, currentTask, projects [...with tasks]}.</summary>
        public object CreateSession(dynamic exam, int mode)
        {
            // Every task starts at 0 points, and the current project and task indexes start at 0.
            var projects = new List<object>();
            foreach (dynamic p in (object[])exam.projects)
            {
                var tasks = new List<object>();
                foreach (dynamic t in (object[])p.tasks)
                    tasks.Add(new { taskId = (string)t.id, pointsTotal = 0 });
                projects.Add(new { projectId = (string)p.id, preserveReadme = false, preserveStrictCsvText = false, tasks = tasks.ToArray() });
            }
            return new
            {
                sessionId = $"session-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                examId = (string)exam.examId,
                mode = mode,
                startedUtc = DateTime.UtcNow.ToString("o"),
                timeLimitSeconds = (int)exam.timeLimitSeconds,
                currentProject = 0,
                currentTask = 0,
                projects = projects.ToArray()
            };
        }
    }
}
