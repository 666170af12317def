/*
 * Status response with facial module details; face counts arrive as strings, so callers must parse
 * any numbers themselves.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class GetAboutFacialResult : StatusResult
    {
        [DataMember(Name = "serial_number")] public string SerialNumber;
        [DataMember(Name = "fw_version")] public string FirmwareVersion;
        [DataMember(Name = "number_of_faces")] public string NumberOfFaces;
        [DataMember(Name = "max_number_of_faces")] public string MaxNumberOfFaces;
    }
}
