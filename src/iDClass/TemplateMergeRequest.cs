/*
 * Session request that merges templates for a user given by PIS, with a remove flag.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "template_merge")]
    public class TemplateMergeRequest : SessionRequest
    {
        [DataMember(Name = "remove")]
        public bool Remove { get; set; }

        [DataMember(Name = "user_pis")]
        public UInt64 PIS { get; set; }

        /// <summary>
        /// Both arrays start empty, so they serialize as [] rather than null when left unset.
        /// </summary>
        [DataMember(Name = "templates")]
        public string[] Templates = new string[0];
    
        [DataMember(Name = "new_templates")]
        public string[] NewTemplates = new string[0];
    }
}
