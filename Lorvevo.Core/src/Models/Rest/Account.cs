/*
 * The account's session, profile, subscription and storage use as the API returns them.
 */
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class SessionInfo
    {
        [JsonProperty("sessionid")]
        public string SessionId { get; set; }

        [JsonProperty("user")]
        public object User { get; set; }
    }

    public class UserInfoResponse
    {
        [JsonProperty("firstname")]
        public string FirstName { get; set; }

        [JsonProperty("lastname")]
        public string LastName { get; set; }

        [JsonProperty("avatars")]
        public Avatars Avatars { get; set; }
    }

    public class Avatars
    {
        [JsonProperty("default")]
        public string Default { get; set; }
    }

    public class Subscription
    {
        /// <summary>
        /// In megabytes.
        /// </summary>
        [JsonProperty("diskspace")]
        public long DiskSpace { get; set; }

        [JsonProperty("storagetype")]
        public StorageType StorageType { get; set; }
    }

    public enum StorageType
    {
        Limited = 0,
        Unlimited = 1,
        UNLIMITED = Unlimited
    }

    public class StorageInfo
    {
        /// <summary>
        /// In bytes.
        /// </summary>
        [JsonProperty("totalspaceused")]
        public long TotalSpaceUsed { get; set; }
    }

    /// <summary>
    /// Data is an XML text naming the session, album, folder or files a shared link gives.
    /// </summary>
    public class ExchangeData
    {
        [JsonProperty("data")]
        public string Data { get; set; }
    }

    public enum LorvevoEnv
    {
        PROD = 0,
        DEV = 1,
        TEST = 2
    }
}
