/*
 * Status response with one template string and its integer quality score.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class TemplateResult : StatusResult
    {
        [DataMember(Name = "quality")] 
        public int Qualidate;
        
        [DataMember(Name = "template")] 
        public string Template;
    }
}
