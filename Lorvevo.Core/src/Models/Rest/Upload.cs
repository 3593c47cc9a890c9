/*
 * Upload answers and the state of a multipart upload, kept as JSON in
 * FileToTransfer.MultipartUploadInfos so that an upload resumes after the parts already sent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class UploadResponse
    {
        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        [JsonProperty("uploadid")]
        public string Uploadid { get; set; }

        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("multipart")]
        public MultipartUploadContext Multipart { get; set; }

        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }
    }

    public class MultipartUploadContext
    {
        [JsonProperty("uploadid")]
        public string UploadId { get; set; }

        [JsonProperty("partssize")]
        public long PartsSize { get; set; }

        [JsonProperty("uploadpartsurls")]
        public List<string> UploadPartsURLs { get; set; } = new List<string>();

        [JsonProperty("uploadedparts")]
        public List<UploadedPart> UploadedParts { get; set; } = new List<UploadedPart>();

        /// <summary>
        /// MD5 of the whole file.
        /// </summary>
        [JsonProperty("etag")]
        public string Etag { get; set; }
    }

    public class UploadedPart
    {
        /// <summary>
        /// 1-based.
        /// </summary>
        [JsonProperty("partnumber")]
        public int PartNumber { get; set; }

        [JsonProperty("etag")]
        public string Etag { get; set; }
    }

    /// <summary>
    /// The client's own error codes, negative so that they never equal a byte count or an HTTP
    /// status.
    /// </summary>
    public enum LorvevoStatusCode
    {
        UPLOAD_KO = -1,
        DOWNLOAD_KO = -2,
        SERVER_KO = -3,
        MISSING_INTERNET_CONNECTION = -4,
        S3_PRESIGNEDURL_SIGNATURE_ERROR = -5
    }
}
