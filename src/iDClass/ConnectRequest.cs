/*
 * Request bodies for logging in with a login and password, and for logging out by session token.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "login")]
    public class ConnectRequest
    {
        [DataMember(Name = "login")] public string Login { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    [DataContract(Name = "logout")]
    public class LogoutRequest
    {
        [DataMember(Name = "session")] public string Session { get; set; }
    }
}
