/*
 * Session request that loads users, optionally filtered by PIS or CPF lists and paged by limit and
 * offset.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "load_users")]
    public class UserRequest : SessionRequest
    {
        /// <summary>
        /// With EmitDefaultValue false, null lists and a false Templates flag are left out of the
        /// JSON.
        /// </summary>
        [DataMember(Name = "users_pis", EmitDefaultValue = false)] public UInt64 []ListPIS { get; set; }
        [DataMember(Name = "users_cpf", EmitDefaultValue = false)] public UInt64 []ListCPF { get; set; }
        [DataMember(Name = "templates", EmitDefaultValue = false)] public bool Templates { get; set; }
        [DataMember(Name = "limit")] public int Limit { get; set; }
        [DataMember(Name = "offset")] public int Offset { get; set; }

        /// <summary>
        /// Limit starts at 100, while Offset starts at 0.
        /// </summary>
        public UserRequest ()
        {
            Limit = 100;
        }
    }
}
