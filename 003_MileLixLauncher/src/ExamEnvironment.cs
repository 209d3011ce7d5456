using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ComCleanup = MileLix.Launcher.ExcelBridge.ComCleanup;

namespace MileLix.Launcher
{
    /// <summary>
    /// Makes minimal, controlled change to the machine it is used on and puts the
    /// machine back the way it was afterwards.
    ///
    /// Everything it changes is snapshotted to a JSON file FIRST (see
    /// <see cref="SnapshotPath"/>); the snapshot is deleted only after every change has
    /// been undone. If the launcher dies between the two (power cut, task killed,
    /// crash), the next start reads the snapshot back and restores it. So a student's
    /// machine is never silently left in exam state.
    ///
    /// What is touched:
    ///   * registry HKCU Software\Microsoft\Office\&lt;v&gt;\Excel\Security
    ///       VBAWarnings=2 and AccessVBOM=1. Restored afterwards.
    ///   * registry HKCU Software\Microsoft\Office\&lt;v&gt;\Excel\Options
    ///     DisableBootToOfficeStart=1. Restored afterwards.
    ///   * Excel's application-level settings (AutoRecover interval, calculation mode,
    ///     error-checking rules). Their original values are snapshotted from the running
    ///     instance first and restored afterwards; if Excel is busy or gone, the restore
    ///     stays pending until the next Excel instance is acquired.
    /// </summary>
    internal sealed class ExamEnvironment
    {
        // ---------------- the single process-wide environment ----------------

        /// <summary>
        /// ONE environment object for the whole launcher process, so that every path that
        /// applies or snapshots exam environment values shares the same snapshot and lock.
        /// </summary>
        public static ExamEnvironment Shared { get; } = new ExamEnvironment();

        /// <summary>AutoRecover interval, in minutes, of the exam baseline.</summary>
        public const int BaselineAutoRecoverMinutes = 10;

        /// <summary>Excel Calculation modes, matching the XlCalculation enum.</summary>
        public const int XlCalculationAutomatic = -4105;
        public const int XlCalculationManual = -4135;
        /// <summary>
        /// Value 2 is also what project baselines reach through the names AutomaticExceptTables and
        /// semiautomatic.
        /// </summary>
        public const int XlCalculationSemiautomatic = 2; // xlCalculationSemiautomatic = AutomaticExceptTables
        /// <summary>VBAWarnings registry value the toolkit depends on.</summary>
        public const int BaselineVbaWarnings = 2;

        private const string ExcelKeyFormat = @"Software\Microsoft\Office\{0}\Excel";
        private const string SecurityKeyFormat = @"Software\Microsoft\Office\{0}\Excel\Security";
        private const string OptionsKeyFormat = @"Software\Microsoft\Office\{0}\Excel\Options";

        /// <summary>Error-checking rules the launcher may set, in the canonical
        /// capitalisation of Excel's ErrorCheckingOptions object.</summary>
        public static readonly string[] ErrorCheckingRuleNames = new[]
        {
            "BackgroundChecking", "EvaluateToError", "TextDate", "NumberAsText",
            "InconsistentFormula", "OmittedCells", "UnlockedFormulaCells",
            "EmptyCellReferences", "ListDataValidation", "InconsistentTableFormula"
        };

        // Baseline values for those rules, in the same order.
        private static readonly bool[] ErrorCheckingDefaults =
            { true, true, true, true, true, true, true, false, true, true };

        /// <summary>The Office releases whose Excel registry settings are managed.</summary>
        private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0" };

        /// <summary>Where the settings snapshot lives. It must survive a crash.</summary>
        public static string SnapshotPath
        {
            get { return Path.Combine(LauncherLog.AppDataDir, "settings-snapshot.json"); }
        }

        private static string LockPath
        {
            get { return Path.Combine(LauncherLog.AppDataDir, "settings-snapshot.lock"); }
        }

        private ExamEnvironment() { }

        private JObject _snapshot;
        private bool _active;
        private bool _appPhaseDone;
        private bool _pendingAppRestore;
        private bool _excelBusy;
        private FileStream _lock;

        /// <summary>True while an exam environment is in effect.</summary>
        public bool IsActive
        {
            get { return _active; }
        }

        /// <summary>
        /// Call before every exam start. Recovers a snapshot left by a run that did not
        /// finish, snapshots the registry values it is about to change, persists the
        /// snapshot and only then applies the registry baseline.
        /// </summary>
        public void BeginExam()
        {
            try
            {
                // Re-entry must not snapshot again: the registry now holds baseline values, and a
                // new snapshot would record the baseline as "original".
                if (_active)
                {
                    // A second session during one exam only needs the registry re-applied
                    // (app-level settings are per-Excel-instance and handled at creation).
                    Log("[Env] BeginExam: environment already active — re-applying the registry baseline only");
                    ApplyRegistryBaseline();
                    return;
                }

                // Another CertReady process may own the snapshot (it is running an exam and
                // holds the lock): do NOT recover a snapshot that is not ours, and do NOT
                // apply or snapshot this process's machine settings either — the owning
                // process restores its own snapshot when its session ends.
                if (IsLockedByAnotherProcess())
                {
                    Log("[Env] WARNING: another CertReady window is running an exam — machine settings are not managed for this exam");
                    return;
                }

                // A snapshot left by a run that died mid-exam is restored before anything new
                // is snapshotted, so the original settings are never overwritten by the baseline.
                if (_snapshot == null && File.Exists(SnapshotPath))
                {
                    RestorePendingEnvironment();
                }

                // A half-recovered snapshot still holds the machine's own application-level
                // values; they are carried over into the new snapshot instead of being lost.
                Newtonsoft.Json.Linq.JToken halfRestoredAppValues = null;
                // _pendingAppRestore is only left set when the registry phase of recovery finished
                // and the Excel phase is still waiting, so _snapshot["app"] still holds the
                // machine's original Excel values.
                if (_pendingAppRestore && _snapshot != null)
                {
                    var pendingApp = _snapshot["app"] as Newtonsoft.Json.Linq.JObject;
                    if (pendingApp != null)
                    {
                        // A deep clone is taken because _snapshot is replaced a few lines below
                        // and the old tree is thrown away.
                        halfRestoredAppValues = pendingApp.DeepClone();
                    }
                }

                // Originals are captured BEFORE the baseline touches anything.
                var registry = new JArray();
                foreach (var target in GetEnvironmentRegistryValues())
                {
                    try { registry.Add(CaptureRegistryValue(target.Key, target.Value)); }
                    catch (Exception ex) { Log("[Env] Could not read HKCU\\" + target.Key + "\\" + target.Value + ": " + ex.Message); }
                }

                _snapshot = new JObject
                {
                    { "version", 1 },
                    { "createdAt", DateTime.UtcNow.ToString("o") },
                    { "registry", registry },
                    { "registryRestored", false }
                };
                // Without this carry-over, a crash during the last exam followed by a new exam
                // would leave the baseline values as the only record, and the machine's real
                // values would be lost.
                if (halfRestoredAppValues != null)
                {
                    _snapshot["app"] = halfRestoredAppValues;
                    _snapshot["appRestored"] = false;
                }
                _active = true;
                _appPhaseDone = false;
                // The lock is taken before the snapshot is written, so no other window can read or
                // recover a half-built snapshot in between.
                AcquireLock();

                // Persist the snapshot BEFORE applying a single setting: a process that
                // dies from this point on must be recoverable on the next start.
                SaveSnapshot();

                ApplyRegistryBaseline();

                Log(string.Format("[Env] Exam environment started: {0} registry value(s) snapshotted", registry.Count));
            }
            catch (Exception ex)
            {
                Log("[Env] BeginExam failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores a settings snapshot left behind by a run that did not finish cleanly,
        /// unless another running launcher owns it. Registry values are restored at once;
        /// application-level values stay pending until an Excel instance is acquired.
        /// </summary>
        public void RestorePendingEnvironment()
        {
            try
            {
                // The snapshot is only skipped if it is on disk and locked by someone else; a
                // snapshot already held in memory belongs to this process and may be restored.
                if (_snapshot == null && File.Exists(SnapshotPath) && IsLockedByAnotherProcess())
                {
                    Log("[Env] Another CertReady window is running an exam — its settings snapshot is left alone");
                    return;
                }

                var oldSnapshot = LoadSnapshotFile();
                if (oldSnapshot == null)
                    return;

                Log("[Env] Found a settings snapshot from a run that did not finish cleanly — restoring it");

                _snapshot = oldSnapshot;
                // Recovery never leaves an exam running; the exam that wrote this snapshot has
                // already ended.
                _active = false;
                _appPhaseDone = false;
                // A missing or false flag means the registry is restored; true means it was
                // already restored before a crash, and writing it again would do no harm but the
                // step is skipped.
                if (!oldSnapshot.Value<bool?>("registryRestored").GetValueOrDefault())
                {
                    RestoreRegistry(oldSnapshot);
                    // The flag is written back to disk in the branch below, through SaveSnapshot;
                    // if the file is deleted instead, the flag is no longer needed.
                    oldSnapshot["registryRestored"] = true;
                }
                if (oldSnapshot["app"] is JObject && !oldSnapshot.Value<bool?>("appRestored").GetValueOrDefault())
                {
                    // Excel is not running now; the app-level values are restored as soon as
                    // an instance exists (on the next exam, or on this run if Excel appears).
                    _pendingAppRestore = true;
                    // Saved with registryRestored=true, so a crash from here on only repeats the
                    // Excel part.
                    SaveSnapshot();
                    Log("[Env] Application-level settings will be restored the next time Excel is started");
                }
                else
                {
                    DeleteSnapshotFile();
                    _snapshot = null;
                }
            }
            catch (Exception ex)
            {
                Log("[Env] RestorePendingEnvironment failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called when Excel creates a new Application object (first exam open, or a
        /// repaired instance after Excel closed). Restores leftovers from a previous run
        /// and, during an exam, re-applies the baseline so repaired instances match the
        /// running ones.
        /// </summary>
        public void OnExcelAcquired(object app)
        {
            if (app == null) return;
            try
            {
                // Leftover values are restored in place of applying the baseline; if an exam is
                // running, BeginExamApp applies the baseline afterwards.
                if (_pendingAppRestore && _snapshot != null)
                {
                    var oldApp = _snapshot["app"] as JObject;
                    if (oldApp != null)
                    {
                        Log("[Env] Restoring application-level settings left over from a previous run");
                        BeginBatch();
                        // RestoreAppValues returns false when Excel rejected a call as busy; the
                        // snapshot stays on disk so nothing is lost.
                        if (!RestoreAppValues(app, oldApp))
                        {
                            // Excel was still busy: keep the leftover settings pending and
                            // try again on the next acquisition instead of losing them.
                            Log("[Env] Excel is busy — leftover application-level settings stay pending");
                            return;
                        }
                        _pendingAppRestore = false;
                        // If an exam is running, the snapshot now holds that exam's registry
                        // originals and must be kept until EndExam.
                        if (!_active)
                        {
                            DeleteSnapshotFile();
                            _snapshot = null;
                        }
                        return;
                    }
                }
                // _appPhaseDone is only true after BeginExamApp has captured the originals, so a
                // new instance is never put into the baseline before its originals are
                // snapshotted.
                if (_active && _appPhaseDone)
                {
                    Log("[Env] Excel instance changed during the exam — re-applying the exam baseline");
                    ApplyBaselineSettings(app, "exam baseline (new Excel instance)");
                }
            }
            catch (Exception ex)
            {
                Log("[Env] OnExcelAcquired failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called with an Excel instance during an exam. Restores application-level settings
        /// still pending from a previous run, snapshots the instance's original values the
        /// first time (together with the caller's original DisplayAlerts), then applies the
        /// exam baseline.
        /// </summary>
        public void BeginExamApp(object app, bool? originalDisplayAlerts)
        {
            // _snapshot is null when another process owns the environment; in that case nothing is
            // captured or applied.
            if (!_active || app == null || _snapshot == null) return;
            try
            {
                BeginBatch();
                if (_pendingAppRestore)
                {
                    var pendingApp = _snapshot["app"] as JObject;
                    if (pendingApp != null)
                    {
                        // The busy result is ignored here: the half-restored values are merged
                        // into the new snapshot below, so they are still restored at EndExam.
                        RestoreAppValues(app, pendingApp);
                        _pendingAppRestore = false;
                        // The busy flag is reset so a busy restore does not block capturing the
                        // originals and applying the baseline.
                        BeginBatch();
                    }
                }

                // Only the first instance of an exam is captured; later instances already carry
                // baseline values, and capturing them would overwrite the originals.
                if (!_appPhaseDone)
                {
                    JObject appValues = CaptureAppValues(app);
                    if (originalDisplayAlerts.HasValue)
                        appValues["displayAlerts"] = originalDisplayAlerts.Value;
                    JObject existingApp = _snapshot["app"] as JObject;
                    // Values from a half-restored earlier snapshot win, because this instance may
                    // still hold the earlier exam's baseline.
                    if (existingApp != null)
                    {
                        // A half-restored snapshot already holds the machine's values;
                        // they take precedence over what is read from this instance.
                        foreach (JProperty property in existingApp.Properties())
                        {
                            if (property.Name == "errorChecking")
                            {
                                // Merge rule-by-rule, so rules only this run could read are
                                // kept alongside the ones the earlier snapshot holds.
                                var oldRules = property.Value as JObject;
                                // Example: the old snapshot has TextDate=false, and this instance
                                // also reads NumberAsText=true. The result keeps both rules, and
                                // TextDate stays false.
                                if (oldRules != null && appValues["errorChecking"] is JObject newRules)
                                {
                                    foreach (JProperty rule in oldRules.Properties())
                                        newRules[rule.Name] = rule.Value.DeepClone();
                                    continue;
                                }
                            }
                            appValues[property.Name] = property.Value.DeepClone();
                        }
                    }
                    _snapshot["app"] = appValues;
                    _snapshot["appRestored"] = false;
                    // The originals are on disk before the baseline is applied below, so a crash
                    // during the apply can still be recovered.
                    SaveSnapshot();
                    _appPhaseDone = true;
                }

                ApplyBaselineSettings(app, "exam baseline");
            }
            catch (Exception ex)
            {
                Log("[Env] BeginExamApp failed: " + ex.Message);
            }
        }

        /// <summary>Restores the snapshotted registry and application-level settings. If
        /// Excel is unavailable or busy, the application-level values stay pending in the
        /// snapshot until the next Excel instance is acquired.</summary>
        public void EndExam(object app)
        {
            try
            {
                if (_snapshot == null)
                {
                    // With nothing in memory, a snapshot on disk is only adopted if no other
                    // process holds the lock.
                    if (!File.Exists(SnapshotPath) || IsLockedByAnotherProcess())
                    {
                        // Nothing was ever applied by THIS process; do not overwrite another
                        // running session's values.
                        _active = false;
                        _appPhaseDone = false;
                        return;
                    }
                    _snapshot = LoadSnapshotFile();
                    if (_snapshot == null)
                    {
                        _active = false;
                        _appPhaseDone = false;
                        return;
                    }
                }

                BeginBatch();
                if (!_snapshot.Value<bool?>("registryRestored").GetValueOrDefault())
                {
                    RestoreRegistry(_snapshot);
                    // The flag is set before the Excel phase, so a snapshot saved for a later
                    // Excel restore does not restore the registry a second time.
                    _snapshot["registryRestored"] = true;
                }

                bool waitsForNextExcel = false;
                var oldApp = _snapshot["app"] as JObject;
                if (oldApp != null && !_snapshot.Value<bool?>("appRestored").GetValueOrDefault())
                {
                    // A busy result from RestoreAppValues keeps the values pending instead of
                    // marking them restored.
                    if (app != null && RestoreAppValues(app, oldApp))
                    {
                        _snapshot["appRestored"] = true;
                        _pendingAppRestore = false;
                    }
                    else
                    {
                        waitsForNextExcel = true;
                        _pendingAppRestore = true;
                        Log(app == null
                            ? "[Env] Excel is not available — application-level settings will be restored the next time Excel is started"
                            : "[Env] Excel is busy — application-level settings will be restored the next time Excel is started");
                    }
                }

                // _active is cleared even if Excel could not be restored, so later
                // ApplyAnswerSettings calls are turned away.
                _active = false;
                _appPhaseDone = false;
                if (waitsForNextExcel)
                {
                    // The snapshot stays on disk with appRestored=false so the next start or the
                    // next Excel instance finishes the restore.
                    SaveSnapshot();
                }
                else
                {
                    DeleteSnapshotFile();
                    _snapshot = null;
                    Log("[Env] Exam environment restored");
                }
            }
            catch (Exception ex)
            {
                Log("[Env] EndExam failed: " + ex.Message);
            }
            finally
            {
                // The lock is released even when the Excel values are still pending; the snapshot
                // on disk is then recovered by whichever launcher starts next.
                if (!_active)
                    ReleaseLock();
            }
        }

        // ------------------------------------------------------------------
        // Process lock
        // ------------------------------------------------------------------
        // The snapshot file must never belong to two processes: a second window opened
        // while an exam is running would otherwise overwrite the snapshot with the exam
        // baseline and then "restore" that at its own exit.

        private void AcquireLock()
        {
            // The lock is taken once per process and is kept across repeated BeginExam calls until
            // EndExam releases it.
            if (_lock != null) return;
            try
            {
                Directory.CreateDirectory(LauncherLog.AppDataDir);
                // FileShare.None keeps this handle exclusive for as long as it stays open; that
                // open handle is the lock, and IsLockedByAnotherProcess tests for it by trying the
                // same open.
                _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex)
            {
                // The exam goes on without the lock; the snapshot is still written, but another
                // window could then take it over.
                Log("[Env] WARNING: could not lock the settings snapshot (another CertReady window running an exam?): " + ex.Message);
            }
        }

        private void ReleaseLock()
        {
            if (_lock == null) return;
            try { _lock.Dispose(); } catch { }
            _lock = null;
        }

        private bool IsLockedByAnotherProcess()
        {
            // Holding the lock ourselves, or having no lock file at all, means no other process
            // can own the snapshot.
            if (_lock != null || !File.Exists(LockPath)) return false;
            try
            {
                using (new FileStream(LockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // The open succeeded with FileShare.None, so no other process holds the file
                    // open; the handle is released at once by the using block.
                    return false; // we could take it → nobody else is holding it
                }
            }
            catch (IOException)
            {
                // A sharing violation surfaces as IOException: another process has the file open,
                // which here means it holds the exam lock.
                return true;
            }
            catch
            {
                // Any other failure, such as access denied or a path error, is treated as "not
                // locked" so the caller does not give up managing settings on an unrelated error.
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Exam settings installed by the launcher
        // ------------------------------------------------------------------

        /// <summary>The fixed exam baseline: AutoRecover interval, automatic calculation,
        /// the default error-checking rules and the VBAWarnings registry value.</summary>
        public static JObject BaselineAnswerSettings()
        {
            var rules = new JObject();
            for (int i = 0; i < ErrorCheckingRuleNames.Length; i++)
                rules[ErrorCheckingRuleNames[i]] = ErrorCheckingDefaults[i];
            return new JObject
            {
                { "autoRecoverMinutes", BaselineAutoRecoverMinutes },
                { "calculation", XlCalculationAutomatic },
                { "errorChecking", rules },
                { "vbaWarnings", BaselineVbaWarnings }
            };
        }

        /// <summary>Applies the fixed exam baseline to an Excel instance.</summary>
        public void ApplyBaselineSettings(object app, string context)
        {
            ApplyAnswerSettings(app, BaselineAnswerSettings(), context);
        }

        /// <summary>Applies one project's <c>appSettingsBaseline</c> block (see
        /// <see cref="ParseProjectBaseline"/> for the grammar) to an Excel instance and,
        /// when it declares one, the VBAWarnings registry value. Parse warnings are logged.</summary>
        public void ApplyProjectBaseline(object app, JObject contentBaseline, string projectId)
        {
            if (contentBaseline == null) return;
            var warnings = new List<string>();
            JObject settings = ParseProjectBaseline(contentBaseline, warnings);
            foreach (string warning in warnings)
                Log("[Env] appSettingsBaseline of project '" + projectId + "': " + warning);
            ApplyAnswerSettings(app, settings, "appSettingsBaseline of project '" + projectId + "'");
        }

        /// <summary>Captures the current application-level settings of an Excel instance
        /// together with the VBAWarnings registry value.</summary>
        public JObject CaptureAnswerSettings(object app)
        {
            BeginBatch();
            // Without an Excel instance only the registry VBAWarnings value is captured.
            JObject settings = app != null ? CaptureAppValues(app) : new JObject();
            int? vba = ReadVbaWarnings();
            if (vba != null)
                settings["vbaWarnings"] = vba.Value;
            return settings;
        }

        /// <summary>Applies answer settings only while this process has an exam environment
        /// active.</summary>
        public void ApplyAnswerSettings(object app, JObject settings, string context)
        {
            // Without an active exam the baseline could overwrite settings with no snapshot to
            // restore them from.
            if (!_active)
            {
                Log("[Env] Not applying " + context + ": no exam environment is active");
                return;
            }
            ApplySettingsCore(app, settings, context);
        }

        private void ApplySettingsCore(object app, JObject settings, string context)
        {
            if (settings == null) return;
            BeginBatch();
            var applied = new List<string>();

            if (app != null)
            {
                // Only values that were actually set are reported as applied.
                int? minutes = ReadInt(settings, "autoRecoverMinutes");
                // TrySet returns false on failure or when Excel is busy, so the log only lists
                // values that were really written.
                if (minutes != null && TrySetAutoRecoverMinutes(app, minutes.Value))
                    applied.Add("AutoRecover=" + minutes.Value + "min");

                int? calculation = ReadInt(settings, "calculation");
                if (calculation != null && TrySetCalculation(app, calculation.Value))
                    applied.Add("Calculation=" + CalculationName(calculation.Value));

                var rules = settings["errorChecking"] as JObject;
                if (rules != null)
                    applied.AddRange(TrySetErrorChecking(app, rules));
            }

            // VBAWarnings is a registry value, so it is written even when no Excel instance is
            // passed in.
            int? vba = ReadInt(settings, "vbaWarnings");
            if (vba != null && WriteVbaWarnings(vba.Value))
                applied.Add("VBAWarnings=" + vba.Value);

            Log("[Env] Applied " + context + ": "
                + (applied.Count == 0 ? "(nothing)" : string.Join(", ", applied))
                + (_excelBusy ? " — Excel was busy, some values were skipped" : ""));
        }

        // ------------------------------------------------------------------
        // Project baseline
        // ------------------------------------------------------------------
        //
        // Grammar of the project's optional `appSettingsBaseline` block:
        //
        //   "appSettingsBaseline": {
        //     "autoRecoverMinutes": <int, 1-120>,
        //     "calculationMode": "Automatic" | "Manual" | "AutomaticExceptTables",
        //     "macroSecurity": "EnableAllMacros" | "DisableWithNotification" | "DisableExceptDigitallySigned" | "DisableAllMacros",
        //     "errorCheckingRules": { "<rule name from ErrorCheckingRuleNames>": true | false }
        //   }
        //
        // `macroSecurity` maps to the VBAWarnings registry value (1 = enable all macros,
        // 2 = disable with notification, 3 = disable except digitally signed, 4 = disable
        // all without notification). Unknown keys are ignored and reported as warnings.

        /// <summary>Parses an <c>appSettingsBaseline</c> token tree into the normalised
        /// settings object <see cref="ApplySettingsCore"/> consumes. Every accepted value is
        /// re-encoded through a known key into a strongly typed JToken. Out-of-range or
        /// wrong-typed values are reported in <paramref name="warnings"/> and dropped.</summary>
        public static JObject ParseProjectBaseline(JObject baseline, List<string> warnings)
        {
            var settings = new JObject();
            if (baseline == null) return settings;

            foreach (JProperty property in baseline.Properties())
            {
                // Keys are matched case-insensitively, but the output always uses the fixed key
                // names ApplySettingsCore reads.
                switch (property.Name.ToLowerInvariant())
                {
                    case "autorecoverminutes":
                        // The range check runs after the int conversion, so 0, 121 or 10.5 are all
                        // reported and dropped.
                        if (TryGetInt(property.Value, out int minutes) && minutes >= 1 && minutes <= 120)
                            settings["autoRecoverMinutes"] = minutes;
                        else
                            warnings?.Add("autoRecoverMinutes must be a whole number from 1 to 120 (got " + property.Value + ")");
                        break;
                    case "calculationmode":
                        if (TryMapCalculationMode(property.Value, out int mode))
                            settings["calculation"] = mode;
                        else
                            warnings?.Add("calculationMode must be Automatic, Manual or AutomaticExceptTables (got " + property.Value + ")");
                        break;
                    case "macrosecurity":
                        if (TryMapMacroSecurity(property.Value, out int vbaWarnings))
                            settings["vbaWarnings"] = vbaWarnings;
                        else
                            warnings?.Add("macroSecurity must be EnableAllMacros, DisableWithNotification, DisableExceptDigitallySigned or DisableAllMacros (got " + property.Value + ")");
                        break;
                    case "errorcheckingrules":
                        var rules = property.Value as JObject;
                        if (rules == null)
                        {
                            warnings?.Add("errorCheckingRules must be an object of { ruleName: true|false }");
                            break;
                        }
                        var normalised = new JObject();
                        foreach (JProperty rule in rules.Properties())
                        {
                            string canonical = CanonicalRuleName(rule.Name);
                            if (canonical == null)
                                warnings?.Add("unknown error-checking rule '" + rule.Name + "' (valid: " + string.Join(", ", ErrorCheckingRuleNames) + ")");
                            else if (rule.Value.Type != JTokenType.Boolean)
                                warnings?.Add("error-checking rule '" + rule.Name + "' must be true or false");
                            else
                                normalised[canonical] = (bool)rule.Value;
                        }
                        // An object with no valid rules adds nothing, so an empty errorChecking
                        // entry never reaches Excel.
                        if (normalised.Count > 0)
                            settings["errorChecking"] = normalised;
                        break;
                    default:
                        warnings?.Add("unknown setting '" + property.Name + "' ignored");
                        break;
                }
            }
            return settings;
        }

        // ------------------------------------------------------------------
        // Excel's application-level settings
        // ------------------------------------------------------------------

        private JObject CaptureAppValues(object app)
        {
            var values = new JObject();
            int? minutes = TryReadAutoRecoverMinutes(app);
            if (minutes != null) values["autoRecoverMinutes"] = minutes.Value;
            int? calculation = TryReadCalculation(app);
            if (calculation != null) values["calculation"] = calculation.Value;
            var rules = TryReadErrorChecking(app);
            if (rules.Count > 0) values["errorChecking"] = rules;
            return values;
        }

        private bool RestoreAppValues(object app, JObject values)
        {
            // The clone is needed because the keys removed next still have to be read from the
            // original object afterwards.
            var relevant = (JObject)values.DeepClone();
            relevant.Remove("displayAlerts");
            // VBAWarnings is in the snapshot's registry records; ApplySettingsCore would write it
            // to every installed version, which is not the same as restoring each version's own
            // value.
            relevant.Remove("vbaWarnings"); // registry-only value, restored in full via RestoreRegistry
            // Same busy-aware rule as the exam-time apply: a value Excel refuses while busy must stay
            // pending for a later Excel acquisition instead of being dropped as "restored".
            ApplySettingsCore(app, relevant, "original settings (restore)");
            bool? displayAlerts = values.Value<bool?>("displayAlerts");
            // After a busy result from the restore above, DisplayAlerts is not tried at all.
            if (displayAlerts != null && CanCallExcel())
            {
                try
                {
                    SetProperty(app, "DisplayAlerts", displayAlerts.Value);
                    Log(string.Format("[Env] Restored DisplayAlerts={0}", displayAlerts.Value));
                }
                catch (Exception ex)
                {
                    NoteFailure(ex, "restore DisplayAlerts");
                }
            }
            // The result reflects every busy result in this call, both from ApplySettingsCore and
            // from DisplayAlerts.
            return !_excelBusy;
        }

        private int? TryReadAutoRecoverMinutes(object app)
        {
            // Once one call in a batch has hit a busy Excel, the remaining reads return "unknown"
            // instead of a value that might be wrong.
            if (!CanCallExcel()) return null;            // busy Excel COM must never be read into a snapshot
            object autoRecover = null;
            try
            {
                autoRecover = GetProperty(app, "AutoRecover");
                return Convert.ToInt32(GetProperty(autoRecover, "Time"));
            }
            catch (Exception ex)
            {
                NoteFailure(ex, "read AutoRecover.Time");
                return null;
            }
            finally
            {
                // The AutoRecover object is released in every path, including after a failed read
                // of Time.
                ComCleanup.Release(autoRecover);
            }
        }

        private bool TrySetAutoRecoverMinutes(object app, int minutes)
        {
            if (!CanCallExcel()) return false;
            object autoRecover = null;
            try
            {
                autoRecover = GetProperty(app, "AutoRecover");
                SetProperty(autoRecover, "Time", minutes);
                return true;
            }
            catch (Exception ex)
            {
                NoteFailure(ex, string.Format("set AutoRecover.Time={0}", minutes));
                return false;
            }
            finally
            {
                ComCleanup.Release(autoRecover);
            }
        }

        private int? TryReadCalculation(object app)
        {
            if (!CanCallExcel()) return null;
            try
            {
                int mode = Convert.ToInt32(GetProperty(app, "Calculation"));
                // Calculation can return a value outside the three modes when no workbook is open;
                // such a value is not recorded as an original, because writing it back would fail.
                if (mode == XlCalculationAutomatic || mode == XlCalculationManual
                    || mode == XlCalculationSemiautomatic)
                    return mode;
                Log(string.Format("[Env] Calculation read as {0}, not a calculation mode (no workbook open?): not snapshotted", mode));
                return null;
            }
            catch (Exception ex)
            {
                NoteFailure(ex, "read Calculation (needs an open workbook)");
                return null;
            }
        }

        private bool TrySetCalculation(object app, int mode)
        {
            if (!CanCallExcel()) return false;
            try
            {
                SetProperty(app, "Calculation", mode);
                return true;
            }
            catch (Exception ex)
            {
                NoteFailure(ex, "set Calculation=" + CalculationName(mode) + " (needs an open workbook)");
                return false;
            }
        }

        private JObject TryReadErrorChecking(object app)
        {
            var rules = new JObject();
            if (!CanCallExcel()) return rules;
            object options = null;
            try
            {
                options = GetProperty(app, "ErrorCheckingOptions");
                foreach (string rule in ErrorCheckingRuleNames)
                {
                    // The busy check runs before each rule, so a rule read after Excel turned busy
                    // is left out and not stored as a wrong value.
                    if (!CanCallExcel()) break;
                    try { rules[rule] = Convert.ToBoolean(GetProperty(options, rule)); }
                    catch (Exception ex) { NoteFailure(ex, "read ErrorCheckingOptions." + rule); }
                }
            }
            catch (Exception ex)
            {
                NoteFailure(ex, "read ErrorCheckingOptions");
            }
            finally
            {
                ComCleanup.Release(options);
            }
            return rules;
        }

        private List<string> TrySetErrorChecking(object app, JObject rules)
        {
            var applied = new List<string>();
            if (!CanCallExcel()) return applied;
            object options = null;
            try
            {
                options = GetProperty(app, "ErrorCheckingOptions");
                foreach (JProperty rule in rules.Properties())
                {
                    if (!CanCallExcel()) break;
                    string canonical = CanonicalRuleName(rule.Name);
                    // Only canonical names and booleans reach COM, even if the settings did not
                    // come through ParseProjectBaseline.
                    if (canonical == null || rule.Value.Type != JTokenType.Boolean) continue;
                    try
                    {
                        SetProperty(options, canonical, (bool)rule.Value);
                        applied.Add(string.Format("{0}={1}", canonical, (bool)rule.Value));
                    }
                    catch (Exception ex) { NoteFailure(ex, "set ErrorCheckingOptions." + canonical); }
                }
            }
            catch (Exception ex)
            {
                NoteFailure(ex, "get ErrorCheckingOptions");
            }
            finally
            {
                ComCleanup.Release(options);
            }
            return applied;
        }

        // Late-bound property access on Excel's COM objects.
        private static object GetProperty(object comObject, string name)
        {
            return comObject.GetType().InvokeMember(
                name, BindingFlags.GetProperty, null, comObject, null);
        }

        private static void SetProperty(object comObject, string name, object value)
        {
            comObject.GetType().InvokeMember(
                name, BindingFlags.SetProperty, null, comObject, new object[] { value });
        }

        /// <summary>
        /// Starts a new sequence of Excel calls: the busy result of earlier calls must not block
        /// this one.
        /// </summary>
        private void BeginBatch()
        {
            _excelBusy = false;
        }

        private bool CanCallExcel()
        {
            return !_excelBusy;
        }

        private void NoteFailure(Exception ex, string what)
        {
            // Only a busy error stops the rest of the batch; other COM errors just skip that one
            // value.
            if (ComErrors.IsBusy(ex))
                _excelBusy = true;
            // InvokeMember wraps the COM error in TargetInvocationException, so the inner message
            // is the one that says what went wrong.
            Exception real = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException : ex;
            Log("[Env] Could not " + what + ": " + real.Message);
        }

        /// <summary>The Office versions this machine has an Excel registry key for. Registry
        /// values are only written for those versions.</summary>
        private static List<string> InstalledOfficeVersions()
        {
            var installed = new List<string>();
            // A version without a ...\Excel key is skipped, so the registry baseline never creates
            // keys for an Office release that is not there.
            foreach (string version in OfficeVersions)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                        string.Format(ExcelKeyFormat, version)))
                    {
                        if (key != null) installed.Add(version);
                    }
                }
                catch (Exception ex)
                {
                    Log("[Env] Could not open the Excel " + version + " registry key: " + ex.Message);
                }
            }
            return installed;
        }

        private static List<KeyValuePair<string, string>> GetEnvironmentRegistryValues()
        {
            var values = new List<KeyValuePair<string, string>>();
            foreach (string version in InstalledOfficeVersions())
            {
                string securityKey = string.Format(SecurityKeyFormat, version);
                values.Add(new KeyValuePair<string, string>(securityKey, "VBAWarnings"));
                values.Add(new KeyValuePair<string, string>(securityKey, "AccessVBOM"));
                values.Add(new KeyValuePair<string, string>(
                    string.Format(OptionsKeyFormat, version), "DisableBootToOfficeStart"));
            }
            return values;
        }

        private static void ApplyRegistryBaseline()
        {
            foreach (string version in InstalledOfficeVersions())
            {
                string securityKey = string.Format(SecurityKeyFormat, version);
                TrySetDword(securityKey, "AccessVBOM", 1);
                TrySetDword(securityKey, "VBAWarnings", BaselineVbaWarnings);
                TrySetDword(string.Format(OptionsKeyFormat, version), "DisableBootToOfficeStart", 1);
            }
            Log("[Env] Applied registry baseline: AccessVBOM=1, VBAWarnings=2, DisableBootToOfficeStart=1");
        }

        private static int? ReadVbaWarnings()
        {
            // All known versions are checked, not only installed ones; the first version, newest
            // first, with a DWORD value wins.
            foreach (string version in OfficeVersions)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(string.Format(SecurityKeyFormat, version)))
                    {
                        object value = key?.GetValue("VBAWarnings");
                        // Only a DWORD counts; a value of another kind is passed over and the next
                        // version is checked.
                        if (value is int) return (int)value;
                    }
                }
                catch (Exception ex)
                {
                    Log("[Env] Could not read VBAWarnings (" + version + "): " + ex.Message);
                }
            }
            return null;
        }

        private static bool WriteVbaWarnings(int value)
        {
            // The only valid values are 1-4; see the grammar of macroSecurity above.
            if (value < 1 || value > 4)
            {
                Log(string.Format("[Env] Ignoring invalid VBAWarnings value {0}", value));
                return false;
            }
            bool wrote = false;
            foreach (string version in InstalledOfficeVersions())
                wrote |= TrySetDword(string.Format(SecurityKeyFormat, version), "VBAWarnings", value);
            return wrote;
        }

        private static bool TrySetDword(string keyPath, string name, int value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (key == null) return false;
                    key.SetValue(name, value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("[Env] Could not write HKCU\\{0}\\{1}={2}: {3}", keyPath, name, value, ex.Message));
                return false;
            }
        }

        private static JObject CaptureRegistryValue(string keyPath, string name)
        {
            var captured = new JObject { { "key", keyPath }, { "name", name }, { "existed", false } };
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // "existed": false is recorded both when the key is missing and when the value is
                // missing; the restore then deletes the value and leaves the key.
                if (key == null) return captured; // key absent: restore means deleting our value
                // DoNotExpandEnvironmentNames keeps an ExpandString exactly as stored, so the
                // restore writes back the unexpanded text.
                object raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw == null) return captured;
                RegistryValueKind kind = key.GetValueKind(name);
                captured["existed"] = true;
                captured["kind"] = kind.ToString();
                switch (kind)
                {
                    case RegistryValueKind.DWord:
                        captured["value"] = Convert.ToInt32(raw);
                        break;
                    case RegistryValueKind.QWord:
                        captured["value"] = Convert.ToInt64(raw);
                        break;
                    case RegistryValueKind.MultiString:
                        captured["value"] = new JArray((string[])raw);
                        break;
                    case RegistryValueKind.Binary:
                        // Binary data is stored as Base64 because JSON cannot hold raw bytes;
                        // RestoreRegistry decodes it the same way.
                        captured["value"] = Convert.ToBase64String((byte[])raw);
                        break;
                    default:
                        captured["value"] = raw.ToString();
                        break;
                }
            }
            return captured;
        }

        private static void RestoreRegistry(JObject snapshot)
        {
            var records = snapshot["registry"] as JArray;
            if (records == null) return;
            foreach (JToken token in records)
            {
                var record = token as JObject;
                if (record == null) continue;
                string keyPath = record.Value<string>("key");
                string name = record.Value<string>("name");
                if (string.IsNullOrEmpty(keyPath) || string.IsNullOrEmpty(name)) continue;

                // Never write anywhere outside Office's own settings, whatever the snapshot says.
                if (!keyPath.StartsWith(@"Software\Microsoft\Office\", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    if (!record.Value<bool?>("existed").GetValueOrDefault())
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true))
                        {
                            // DeleteValue with throwOnMissingValue=false makes a repeated restore
                            // harmless when the value is already gone.
                            key?.DeleteValue(name, false);
                        }
                        Log("[Env] Restored HKCU\\" + keyPath + "\\" + name + ": deleted (it did not exist before the exam)");
                        continue;
                    }

                    RegistryValueKind kind;
                    // A missing or unknown kind falls back to DWord, which is the kind of every
                    // value this class writes.
                    if (!Enum.TryParse(record.Value<string>("kind"), out kind))
                        kind = RegistryValueKind.DWord;

                    JToken valueToken = record["value"];
                    object value;
                    switch (kind)
                    {
                        case RegistryValueKind.DWord:
                            value = valueToken.Value<int>();
                            break;
                        case RegistryValueKind.QWord:
                            value = valueToken.Value<long>();
                            break;
                        case RegistryValueKind.MultiString:
                            value = valueToken.ToObject<string[]>();
                            break;
                        case RegistryValueKind.Binary:
                            value = Convert.FromBase64String(valueToken.Value<string>());
                            break;
                        default:
                            value = valueToken.Value<string>();
                            break;
                    }

                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                    {
                        key?.SetValue(name, value, kind);
                    }
                    Log(string.Format("[Env] Restored HKCU\\{0}\\{1}={2}", keyPath, name, valueToken));
                }
                catch (Exception ex)
                {
                    Log("[Env] Could not restore HKCU\\" + keyPath + "\\" + name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the snapshot through a temporary file, so a crash while writing never
        /// leaves a half-written snapshot behind.
        /// </summary>
        private void SaveSnapshot()
        {
            if (_snapshot == null) return;
            try
            {
                Directory.CreateDirectory(LauncherLog.AppDataDir);
                string tempPath = SnapshotPath + ".tmp";
                // The snapshot on disk is only ever replaced as a whole file: either the old
                // content or the new, never part of it.
                File.WriteAllText(tempPath, _snapshot.ToString());
                // File.Replace needs the target to exist, so the first save uses File.Move
                // instead.
                if (File.Exists(SnapshotPath)) File.Replace(tempPath, SnapshotPath, null);
                else File.Move(tempPath, SnapshotPath);
            }
            catch (Exception ex)
            {
                Log("[Env] Could not write the settings snapshot: " + ex.Message);
            }
        }

        private static JObject LoadSnapshotFile()
        {
            if (!File.Exists(SnapshotPath)) return null;
            try { return JObject.Parse(File.ReadAllText(SnapshotPath)); }
            catch (Exception ex)
            {
                Log("[Env] Settings snapshot is unreadable and was discarded: " + ex.Message);
                // An unreadable snapshot cannot be restored, so it is deleted to keep it from
                // blocking every later start.
                DeleteSnapshotFile();
                return null;
            }
        }

        private static void DeleteSnapshotFile()
        {
            try { if (File.Exists(SnapshotPath)) File.Delete(SnapshotPath); }
            catch (Exception ex) { Log("[Env] Could not delete the settings snapshot: " + ex.Message); }
        }

        // Returns the rule's canonical (Excel-cased) name, matched case-insensitively
        // against the fixed list — a project's capitalisation must never reach COM as-is.
        private static string CanonicalRuleName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string rule in ErrorCheckingRuleNames)
                if (string.Equals(rule, name, StringComparison.OrdinalIgnoreCase)) return rule;
            return null;
        }

        // Reads an integer from a known-key settings property.
        private static int? ReadInt(JObject settings, string name)
        {
            JToken token = settings[name];
            if (token == null || !TryGetInt(token, out int value)) return null;
            return value;
        }

        // Newtonsoft reports a whole-number literal as JTokenType.Integer and a fractional
        // one as Float; a fractional value (e.g. 10.5) is rejected, not rounded.
        private static bool TryGetInt(JToken token, out int value)
        {
            value = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<int>();
                return true;
            }
            if (token.Type == JTokenType.Float)
            {
                double d = token.Value<double>();
                // Example: 15.0 is accepted as 15; 15.5 differs from 16 by 0.5, which is more than
                // 1e-9, so it is rejected.
                if (Math.Abs(d - Math.Round(d)) > 1e-9) return false;
                value = (int)Math.Round(d);
                return true;
            }
            // A numeric string such as "20" is accepted too; range checks are left to the caller.
            return token.Type == JTokenType.String && int.TryParse(token.Value<string>(), out value);
        }

        // Accepts either the XlCalculation numeric constant or one of the readable names,
        // and normalises it to the enum constant.
        private static bool TryMapCalculationMode(JToken token, out int mode)
        {
            mode = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer)
            {
                int candidate = token.Value<int>();
                // Only the three known numeric constants are accepted; any other number is
                // rejected, not passed to Excel.
                if (candidate == XlCalculationAutomatic || candidate == XlCalculationManual || candidate == XlCalculationSemiautomatic)
                {
                    mode = candidate;
                    return true;
                }
                return false;
            }
            if (token.Type != JTokenType.String) return false;
            switch ((token.Value<string>() ?? "").Trim().ToLowerInvariant())
            {
                case "automatic": case "xlcalculationautomatic":
                    mode = XlCalculationAutomatic; return true;
                case "manual": case "xlcalculationmanual":
                    mode = XlCalculationManual; return true;
                case "automaticexcepttables": case "automaticexceptfordatatables":
                case "semiautomatic": case "xlcalculationsemiautomatic":
                    mode = XlCalculationSemiautomatic; return true;
                default:
                    return false;
            }
        }

        // Accepts the four human-readable Trust Center security levels (or the matching
        // numeric 1-4) that Excel's VBAWarnings registry value stores, normalised to that
        // numeric value — never an arbitrary string reflected into the registry.
        private static bool TryMapMacroSecurity(JToken token, out int vbaWarnings)
        {
            vbaWarnings = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer)
            {
                int candidate = token.Value<int>();
                if (candidate < 1 || candidate > 4) return false;
                vbaWarnings = candidate;
                return true;
            }
            if (token.Type != JTokenType.String) return false;
            switch ((token.Value<string>() ?? "").Trim().ToLowerInvariant())
            {
                case "enableallmacros": case "enableall":
                    vbaWarnings = 1; return true;
                case "disablewithnotification":
                    vbaWarnings = 2; return true;
                case "disableexceptdigitallysigned": case "disableallexceptdigitallysigned":
                case "digitallysignedonly":
                    vbaWarnings = 3; return true;
                case "disableallmacros": case "disablewithoutnotification": case "disableallwithoutnotification":
                    vbaWarnings = 4; return true;
                default:
                    return false;
            }
        }

        private static string CalculationName(int mode)
        {
            switch (mode)
            {
                case XlCalculationAutomatic: return "Automatic";
                case XlCalculationManual: return "Manual";
                case XlCalculationSemiautomatic: return "AutomaticExceptTables";
                default: return mode.ToString();
            }
        }

        private static void Log(string message)
        {
            LauncherLog.Write(message);
        }
    }
}
