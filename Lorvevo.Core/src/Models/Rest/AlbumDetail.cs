/*
 * An album as the API lists it, with its access rules and cover links.
 */
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class AlbumDetail
    {
        [JsonProperty("albumid")]
        public string Albumid { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("sortingkey")]
        public string SortingKey { get; set; }

        [JsonProperty("sortingtype")]
        public string SortingType { get; set; }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        [JsonProperty("publicationdate")]
        public long PublicationDate { get; set; }

        [JsonProperty("shared")]
        public bool Shared { get; set; }

        [JsonProperty("soundid")]
        public string SoundId { get; set; }

        [JsonProperty("accessrules")]
        public AccessRules AccessRules { get; set; }

        [JsonProperty("covers")]
        public Covers Covers { get; set; }
    }

    public class AccessRules
    {
        [JsonProperty("download")]
        public bool Download { get; set; }
    }

    public class Covers
    {
        [JsonProperty("medium")]
        public string Medium { get; set; }
    }
}
