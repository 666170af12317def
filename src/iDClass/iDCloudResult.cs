/*
 * Carries an enable flag and the inherited session field under the get_idcloud contract name.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "get_idcloud")]
    public class iDCloudResult : SessionRequest
    {
        [DataMember(Name = "enable")]
        public bool Enable { get; set; }
    }
}
