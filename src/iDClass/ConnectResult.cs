/*
 * Login response; Session holds the token and is left out when it is null.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class ConnectResult : StatusResult
    {
        [DataMember(Name = "session", EmitDefaultValue = false)]
        public string Session { get; set; }
    }
}
