/*
 * Describes a project by id, title, scenario and workbook template strings plus lists of worksheet
 * names, auxiliary workbooks and task definitions, each bound to a camelCase key.
 */
using System.Collections.Generic;

namespace MileLix.Contracts.DTOs
{
    public class ProjectDefinition
    {
        [Newtonsoft.Json.JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [Newtonsoft.Json.JsonProperty("title")]
        public string Title { get; set; }

        [Newtonsoft.Json.JsonProperty("scenario")]
        public string Scenario { get; set; }

        [Newtonsoft.Json.JsonProperty("workbookTemplate")]
        public string WorkbookTemplate { get; set; }

        /// <summary>
        /// No list here has an initializer, so JSON that omits the key leaves it null rather than
        /// empty.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("worksheetNames")]
        public List<string> WorksheetNames { get; set; }

        [Newtonsoft.Json.JsonProperty("auxiliaryWorkbooks")]
        public List<string> AuxiliaryWorkbooks { get; set; }

        [Newtonsoft.Json.JsonProperty("tasks")]
        public List<TaskDefinition> Tasks { get; set; }
    }
}
