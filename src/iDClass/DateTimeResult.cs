using System.Runtime.Serialization;

namespace Briledex.iDClass.Result
{
    /// <summary>
    /// Same keys as DateTimeRequest; the time zone is a signed hhmm string such as "-0300".
    /// </summary>
    [DataContract]
    public class DateTimeResult : StatusResult
    {
        [DataMember] public int year;
        [DataMember] public int month;
        [DataMember] public int day;
        [DataMember] public int hour;
        [DataMember] public int minute;
        [DataMember] public int second;
        [DataMember] public string timezone;
    }
}
