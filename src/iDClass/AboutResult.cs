/*
 * Status response describing the device: MAC, serial number, versions received as integers, and an
 * optional facial flag.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class AboutResult : StatusResult
    {
        [DataMember(Name = "mac")] public string MAC;
        [DataMember(Name = "nSerie")] public string NumeroSerie;
        [DataMember(Name = "versionMRP")] public int VersionMRPhex;
        [DataMember(Name = "versionFW")] public int VersionFWhex;

        public string VersionMRP
        {
            // Renders uppercase hex with no prefix, e.g. 418 gives "1A2"; VersionFW works the same
            // way.
            get { return VersionMRPhex.ToString("X"); }
        }

        public string VersionFW
        {
            get { return VersionFWhex.ToString("X"); }
        }
        
        [DataMember(Name = "isFacial")] public bool? IsFacial;
    }
}
