/*
 * Holds timing figures for one task and its validators, and formats the validator times as one
 * compact text line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MileLix.Launcher.Messaging
{
    internal sealed class TaskTiming
    {
        public string TaskId { get; set; }
        public double Milliseconds { get; set; }
        public int SavedCopiesMade { get; set; }
        public int SavedCopiesReused { get; set; }
        public List<ValidatorTiming> Validators { get; } = new List<ValidatorTiming>();

        /// <summary>
        /// Gives "-" when there are no validators. Otherwise times are rounded with Math.Round's
        /// default to-even rule, so validators A at 12.4 ms and B at 2.5 ms give "A:12,B:2".
        /// </summary>
        public string ValidatorSummary()
        {
            if (Validators.Count == 0)
            {
                return "-";
            }
            return string.Join(",", Validators.Select(v => v.Type + ":" + Math.Round(v.Milliseconds).ToString("0", CultureInfo.InvariantCulture)));
        }
    }

    internal sealed class ValidatorTiming
    {
        public string ValidatorId { get; set; }
        public string Type { get; set; }
        public double Milliseconds { get; set; }
    }
}
