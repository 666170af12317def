/*
 * Holds the twelve system-information fields on top of StatusResult. All are int except paper_ok,
 * a bool, and low_paper, a string; InfoResult reads several of these same keys as uint and as a
 * nullable bool.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass.Result
{
    /// <summary>
    /// No Name is given, so the JSON keys are the member names.
    /// </summary>
    [DataContract]
    public class GetSystemInformationResult : StatusResult
    {
        [DataMember] public int uptime;
        [DataMember] public int user_count;
        [DataMember] public int template_count;
        [DataMember] public int ticks;
        [DataMember] public int cuts;
        [DataMember] public int coil_paper;
        [DataMember] public int total_paper;
        [DataMember] public bool paper_ok;
        [DataMember] public string low_paper;
        [DataMember] public int memory;
        [DataMember] public int used_mrp;
        [DataMember] public int last_nsr;
    }
}
