/*
 * Session request that sets the device clock from six integer fields plus a timezone string.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_system_date_time")]
    public class DateTimeRequest : SessionRequest
    {
        [DataMember(Name = "year")] public int Ano { get; set; }
        [DataMember(Name = "month")] public int Mes { get; set; }
        [DataMember(Name = "day")] public int Dia { get; set; }

        [DataMember(Name = "hour")] public int Hora { get; set; }
        [DataMember(Name = "minute")] public int Minuto { get; set; }
        [DataMember(Name = "second")] public int Segundo { get; set; }

        [DataMember(Name = "timezone")] public string Timezone { get; set; }

        /// <summary>
        /// The getter throws ArgumentOutOfRangeException while the fields hold an impossible date,
        /// as on a new object where all are 0. The setter drops milliseconds and leaves Timezone
        /// unchanged.
        /// </summary>
        public DateTime Value
        {
            get { return new DateTime(Ano, Mes, Dia, Hora, Minuto, Segundo); }
            set
            {
                Ano = value.Year;
                Mes = value.Month;
                Dia = value.Day;
                Hora = value.Hour;
                Minuto = value.Minute;
                Segundo = value.Second;
            }
        }
    }
}
