using System;
using System.Text;
using System.Diagnostics;
using System.Globalization;

namespace MileLix.Launcher
{
    /// <summary>
    /// Centralised [perf] trace contract for finding where exam launch time is actually spent.
    ///
    /// Every [perf] line written into grading.log is emitted through here so the phase names,
    /// the units and the rounding can never drift apart. The contract:
    ///   - does not change grading, catalog discovery, UI state or any message shape;
    ///   - writes plain text lines into grading.log and nothing else (no new file, no stream);
    ///   - every duration is written in whole milliseconds, as space-separated key=value fields,
    ///     so one parser can sweep every line.
    /// </summary>
    internal static class PerfLog
    {
        // Measured once, on first use: the instant the process was created, so every phase can
        // be quoted against "time since the process began".
        private static readonly DateTime? ProcessStartUtc = ReadProcessStart();

        /// <summary>Elapsed ms since the process was created, or -1 when that cannot be read.</summary>
        public static long SinceProcessStartMs
        {
            get
            {
                if (!ProcessStartUtc.HasValue) return -1;
                // A wall-clock difference; a clock change while the process runs shifts this
                // value.
                return (long)(DateTime.UtcNow - ProcessStartUtc.Value).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Process creation as milliseconds since the Unix epoch — the same clock the UI side
        /// reads through Date.now(), so the two timelines are directly comparable.
        /// -1 when the start time could not be read.
        /// </summary>
        public static double ProcessStartEpochMs
        {
            get
            {
                if (!ProcessStartUtc.HasValue) return -1;
                // Example: a start at 00:00:01 UTC on 1 January 1970 gives 1000.
                return (ProcessStartUtc.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Write one [perf] line with an already-measured elapsed time. Callers that span threads
        /// supply their own stopwatch; single-threaded callers use <see cref="Mark"/> instead.
        /// </summary>
        public static void Write(string phase, double ms, string details = null)
        {
            try
            {
                // The invariant culture and the "0" format keep the values free of group
                // separators or commas, e.g. 1234.6 becomes "1235".
                var sb = new StringBuilder("[perf] ").Append(phase)
                                                     .Append(" ms=").Append(Math.Round(ms).ToString("0", CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(details)) sb.Append(' ').Append(details);
                LauncherLog.Write(sb.ToString());
            }
            catch { }   // Diagnostics must never affect the flow.
        }

        /// <summary>
        /// Write one [perf] line whose elapsed time is simply "now minus process start".
        /// </summary>
        public static void Mark(string phase, string details = null)
        {
            // Yields -1 when the start time is unreadable, and that -1 is written as-is as both ms
            // and sinceStart.
            long ms = SinceProcessStartMs;
            Write(phase, ms, "sinceStart=" + ms.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(details) ? string.Empty : " " + details));
        }

        /// <summary>
        /// A value made safe to put in a space-separated key=value line — a label or file name must
        /// never split one field into two or leak a newline into the log.
        /// </summary>
        public static string Value(string text)
        {
            // Empty or null becomes "-" so the key still has a value and the field count stays
            // fixed.
            if (string.IsNullOrEmpty(text)) return "-";
            return text.Replace(' ', '_').Replace('\r', '_').Replace('\n', '_');
        }

        /// <summary>Rounded ms for a stopwatch; "-" when no stopwatch was running for the phase.</summary>
        public static string Ms(Stopwatch sw) =>
            sw == null ? "-" : Math.Round(sw.Elapsed.TotalMilliseconds).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>Rounded ms for a raw millisecond total (e.g. an accumulated span).</summary>
        public static string Ms(double ms) => Math.Round(ms).ToString("0", CultureInfo.InvariantCulture);

        private static DateTime? ReadProcessStart()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    DateTime startLocal = process.StartTime;
                    // Converted to UTC once so the subtractions above stay in UTC.
                    return startLocal.ToUniversalTime();
                }
            }
            catch { return null; }   // Start time not readable.
        }
    }
}
