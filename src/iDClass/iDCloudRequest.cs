/*
 * Session request sending a single enable flag under set_idcloud.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_idcloud")]
    public class iDCloudRequest : SessionRequest
    {
        [DataMember(Name = "enable")]
        public bool Enable { get; set; }
    }
}
