using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    /// <summary>
    /// NSR 0 and null days are left out; Limit is always sent. The days go in the shape of Date.
    /// </summary>
    [DataContract(Name = "get_afd")]
    public class AFDRequest : SessionRequest
    {
        [DataMember(Name = "initial_nsr", EmitDefaultValue = false)] public int NSR { get; set; }
        [DataMember(Name = "limit")] public int Limit { get; set; }

        public DateTime? Data { get; set; }
        public DateTime? Data2 { get; set; }

        [DataMember(Name = "initial_date", EmitDefaultValue = false)]
        private Date DataInicial { get { return ParaDate(Data); } set { } }

        [DataMember(Name = "final_date", EmitDefaultValue = false)]
        private Date DataFinal { get { return ParaDate(Data2); } set { } }

        private static Date ParaDate(DateTime? dia)
        {
            if (dia == null) return null;
            return new Date { Ano = dia.Value.Year, Mes = dia.Value.Month, Dia = dia.Value.Day };
        }
    }
}
