/*
 * Session request that sets IP, netmask and gateway, and optionally the port and DHCP use.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_system_network")]
    public class NetworkRequest : SessionRequest
    {
        [DataMember(Name = "ip")] public string IP { get; set; }
        [DataMember(Name = "netmask")] public string Netmask { get; set; }
        [DataMember(Name = "gateway")] public string Gateway { get; set; }
        /// <summary>
        /// A Port of 0 and a null UseDhcp are left out of the JSON, so those settings are not sent.
        /// </summary>
        [DataMember(Name = "port", EmitDefaultValue = false)] public int Port { get; set; }

        [DataMember(Name = "use_dhcp", EmitDefaultValue = false)]
        public bool? UseDhcp { get; set; }
    }
}
