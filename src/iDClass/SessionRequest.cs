/*
 * Base for requests that carry the login session token as session.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public abstract class SessionRequest
    {
        [DataMember(Name = "session")]
        public string Session { get; set; }
    }
}
