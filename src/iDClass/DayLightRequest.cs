/*
 * Session request setting daylight saving start and end dates; the constructor creates both Date
 * objects so callers can fill them directly.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_system_daylight_saving_time")]
    public class DayLightRequest : SessionRequest
    {
        public DayLightRequest ()
        {
            Inicio = new Date ();
            Fim = new Date ();
        }

        [DataMember(Name = "start_date_time")] public Date Inicio { get; set; }
        [DataMember(Name = "end_date_time")] public Date Fim { get; set; }
    }
}
