/*
 * Maps one sync-folder record to and from JSON, each property bound to a fixed key so that
 * renaming a property leaves the JSON unchanged.
 */
using System;
using Newtonsoft.Json;
namespace Lorvevo.Models.Json
{
    public class FolderInfo
    {
        /// <summary>
        /// The JSON key ends in "ID", unlike the property name.
        /// </summary>
        [JsonProperty("FolderToSyncID")]
        public int FolderToSyncId { get; set; }

        [JsonProperty("SyncFolderId")]
        public int SyncFolderId { get; set; }

        [JsonProperty("UpdatedDate")]
        public DateTime UpdatedDate { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("ParentFolderId")]
        public int ParentFolderId { get; set; }
    }
}
