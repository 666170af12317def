/*
 * Session request that names the user by CPF, sent as a JSON number.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "remote_enroll")]
    public class RemoteEnrollRequest : SessionRequest
    {
        [DataMember(Name = "cpf")] public long cpf { get; set; }
    }
}
