/*
 * Internal session request carrying a new login and password under change_login.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "change_login")]
    internal class WebLoginRequest : SessionRequest
    {
        [DataMember(Name = "login")] public string Login { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }
}
