/*
 * Status response carrying a key as base32 and base64 strings.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class PublickeyResult : StatusResult
    {
        [DataMember] public string base32;
        [DataMember] public string base64;
    }
}
