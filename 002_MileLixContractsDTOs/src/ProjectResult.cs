/*
 * Records a project's outcome as a list of task results, earned and maximum points as integers,
 * and an AllTasksGraded flag, each serialized under a camelCase key through Newtonsoft.Json.
 */
using System.Collections.Generic;

namespace MileLix.Contracts.DTOs
{
    public class ProjectResult
    {
        [Newtonsoft.Json.JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [Newtonsoft.Json.JsonProperty("taskResults")]
        public List<TaskResult> TaskResults { get; set; }

        [Newtonsoft.Json.JsonProperty("totalPoints")]
        public int TotalPoints { get; set; }

        [Newtonsoft.Json.JsonProperty("maxPoints")]
        public int MaxPoints { get; set; }

        [Newtonsoft.Json.JsonProperty("allTasksGraded")]
        public bool AllTasksGraded { get; set; }
    }
}
