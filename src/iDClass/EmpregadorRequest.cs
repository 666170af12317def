/*
 * Request body for edit_company; the default constructor starts with an empty Company, while the
 * other wraps the given one.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "edit_company")]
    public class EmpregadorRequest : SessionRequest
    {
        public EmpregadorRequest () 
        {
            Empresa = new Company ();
        }
        
        public EmpregadorRequest (Company emp) 
        {
            Empresa = emp;
        }

        [DataMember(Name = "company")] public Company Empresa { get; set; }
    }
}
