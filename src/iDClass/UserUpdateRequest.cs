/*
 * Session request carrying the users to update as an array.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "update_users")]
    public class UserUpdateRequest : SessionRequest
    {
        /// <summary>
        /// Starts with one blank User so callers can fill Usuario[0] directly.
        /// </summary>
        public UserUpdateRequest ()
        {
            Usuario = new User [] { new User () };
        }

        public UserUpdateRequest (User usr)
        {
            Usuario = new User [] { usr };
        }

        [DataMember(Name = "users")] public User[] Usuario { get; set; }
    }
}
