/*
 * Session request sending an integer facial_limit and a password in the same body.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_facial_limit")]
    public class SetFacialLimit : SessionRequest
    {
        [DataMember(Name = "facial_limit")] public int FacialLimit { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }
}
