/*
 * Status response with flags telling whether local enrolling and remote enrolling are active.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class FacialEnrollerStateResult : StatusResult
    {
        [DataMember(Name = "enrolling")]
        public bool Enrolling;

        [DataMember(Name = "remote_enrolling")]
        public bool RemoteEnrolling;
    }
}
