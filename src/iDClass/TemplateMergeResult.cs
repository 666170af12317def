/*
 * Status response carrying the merged template as one string.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class TemplateMergeResult : StatusResult
    {
        [DataMember(Name = "template")]
        public string Template;
    }
}
