/*
 * JSON-mapped record of one network interface, serialized under the Newtonsoft names name, mac, ip
 * and type.
 */
using Newtonsoft.Json;

namespace LanviRia
{
    public class Interface
    {
        public  Interface()
        {

        }

        [JsonProperty("name")]
        public string _name { get; set; }

        [JsonProperty("mac")]
        public string _mac { get; set; }

        [JsonProperty("ip")]
        public string _ip { get; set; }

        [JsonProperty("type")]
        public string _type { get; set; }


    }
}
