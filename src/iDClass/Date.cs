/*
 * Year, month and day fields; Value throws while they form an impossible date, such as all zeros.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class Date
    {
        [DataMember(Name = "year")] public int Ano;
        [DataMember(Name = "month")] public int Mes;
        [DataMember(Name = "day")] public int Dia;

        public DateTime Value { get { return new DateTime (Ano, Mes, Dia); } }
    }
}
