/*
 * A file of an album as the API lists it; Links holds its download and thumbnail addresses.
 */
using Lorvevo.Models.Database;
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class AlbumFile
    {
        [JsonProperty("fileid")]
        public string FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("checksum")]
        public Checksum Checksum { get; set; }

        [JsonProperty("links")]
        public FileLinks Links { get; set; }
    }

    /// <summary>
    /// Not named Links, which would clash with Lorvevo.Core.Resources.Links.
    /// </summary>
    public class FileLinks
    {
        [JsonProperty("original")]
        public string Original { get; set; }

        [JsonProperty("small")]
        public string Small { get; set; }
    }

    public class UploadedFile
    {
        [JsonProperty("checksum")]
        public Checksum Checksum { get; set; }
    }

    public class CopiedFile
    {
        [JsonProperty("fileid")]
        public string Fileid { get; set; }
    }
}
