/*
 * A page of a listing; Total counts every item, so a client knows whether more pages follow.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Lorvevo.Models.Rest
{
    public class ListResult<T>
    {
        [JsonProperty("list")]
        public List<T> List { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }
    }
}
