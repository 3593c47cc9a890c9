/*
 * A background job: Type is a JobType, Params the JSON of its Job*Params object.
 */
using System;
using SQLite;

namespace Lorvevo.Models.Database
{
    public class Job
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int Type { get; set; }
        public int Priority { get; set; }
        public string Params { get; set; }
        public string User { get; set; }
        public int SyncFolderId { get; set; }
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// GetNextJob takes the oldest first; a new job is stamped when it is built.
        /// </summary>
        public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;
    }
}
