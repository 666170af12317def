/*
 * Session request that removes users listed by PIS or CPF numbers.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "remove_users")]
    public class UserDeleteRequest : SessionRequest
    {
        public UserDeleteRequest () {}

        /// <summary>
        /// Shortcut for a single user, e.g. 123 gives users [123].
        /// </summary>
        public UserDeleteRequest (UInt64 pis_or_cpf)
        {
            List = new UInt64 [] { pis_or_cpf };
        }

        /// <summary>
        /// Lista de PIS ou CPF do(s) usuario(s)
        /// </summary>
        [DataMember(Name = "users")] public UInt64[] List { get; set; }
    }
}
