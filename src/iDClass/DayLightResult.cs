/*
 * Response with daylight saving start and end dates as Date objects.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class DayLightResult : StatusResult
    {
        [DataMember(Name = "start_date_time")] public Date Inicio;
        [DataMember(Name = "end_date_time")] public Date Fim;
    }
}
