/*
 * Status response carrying a user image as a base64 string.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class UserGetImageResult : StatusResult
    {
        [DataMember(Name = "image")] public string ImageB64;
    }
}
