/*
 * Base for every response: a numeric code and an error text.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class StatusResult
    {
        [DataMember(Name = "code")]
        public int Codigo;

        [DataMember(Name = "error")]
        public string Status;

        /// <summary>
        /// Only code 200 counts; a response without code leaves Codigo at 0, so isOK is false.
        /// </summary>
        public bool isOK { get { return (Codigo == 200); } }

        public StatusResult() { }

        public StatusResult(int code, string status)
        {
            this.Codigo = code;
            this.Status = status;
        }
    }
}
