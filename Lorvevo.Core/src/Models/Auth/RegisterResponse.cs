/*
 * Answer to a sign-up: the new space's name and its web address.
 */
using Newtonsoft.Json;
namespace Lorvevo.Models.Auth
{
    public class RegisterResponse
    {
        [JsonProperty("spacename")]
        public string SpaceName { get; set; }

        [JsonProperty("privateurl")]
        public string PrivateURL { get; set; }
    }
}
