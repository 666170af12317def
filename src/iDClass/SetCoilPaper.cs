/*
 * Session request carrying one integer coil_paper value; the parameterless constructor leaves it
 * at 0.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_coil_paper")]
    public class SetCoilPaper : SessionRequest
    {
        public SetCoilPaper () {}

        public SetCoilPaper (int valor)
        {
            CoilPaper = valor;
        }

        [DataMember(Name = "coil_paper")] public int CoilPaper { get; set; }
    }
}
