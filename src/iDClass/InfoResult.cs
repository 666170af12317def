using System.Runtime.Serialization;

namespace Briledex.iDClass.Result
{
    /// <summary>
    /// Reads the same get_system_information reply as GetSystemInformationResult, so the keys are
    /// the same.
    /// </summary>
    [DataContract]
    public class InfoResult : StatusResult
    {
        [DataMember(Name = "total_paper")] public uint TotalPaper;
        [DataMember(Name = "coil_paper")] public uint CoilPaper;
        [DataMember(Name = "cuts")] public uint Cuts;
        [DataMember(Name = "uptime")] public uint UpTime;
        [DataMember(Name = "last_nsr")] public uint LastNSR;
        [DataMember(Name = "paper_ok")] public bool? PaperOK;
    }
}
