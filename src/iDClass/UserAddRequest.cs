/*
 * Sends the same user array as UserUpdateRequest under the add_users contract name.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "add_users")]
    public class UserAddRequest : UserUpdateRequest
    {
        public UserAddRequest () {}

        public UserAddRequest (User usr)
        : base (usr)
        {
        }

        /// <summary>
        /// Takes over uur's array reference, so both requests share the same User objects.
        /// </summary>
        public UserAddRequest (UserUpdateRequest uur)
        {
            Usuario = uur.Usuario;
        }
    }
}
