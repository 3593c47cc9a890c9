/*
 * A folder as the API lists it.
 */
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class FolderDetail
    {
        [JsonProperty("folderid")]
        public string FolderId { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
