/*
 * Status response with network settings using NetworkRequest's keys; a missing port or use_dhcp
 * leaves 0 or null.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class NetworkResult : StatusResult
    {
        [DataMember(Name = "ip")] public string IP;
        [DataMember(Name = "netmask")] public string Netmask;
        [DataMember(Name = "gateway")] public string Gateway;
        [DataMember(Name = "port", EmitDefaultValue = false)] public int Port;
        [DataMember(Name = "use_dhcp", EmitDefaultValue = false)] public bool? UseDhcp;
    }
}
