/*
 * Session request naming by CPF the user whose image is destroyed.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "user_destroy_image")]
    public class UserDestroyImage : SessionRequest
    {
        [DataMember(Name = "cpf")] public long cpf { get; set; }
    }
}
