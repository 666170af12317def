/*
 * Company response plus the Company contract shared with EmpregadorRequest; document numbers are
 * UInt64, so their leading zeros are not kept.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class EmpregadorResult : StatusResult
    {
        [DataMember(Name = "company")] public Company Empresa { get; set; }
    }

    [DataContract]
    public class Company
    {
        [DataMember(Name = "tipo_doc")] public int DocumentoTipo;
        [DataMember(Name = "cpf_cnpj")] public UInt64 Documento;
        [DataMember(Name = "cei")] public UInt64 CEI;
        [DataMember(Name = "cpf")] public UInt64 CPF;
        [DataMember(Name = "name")] public string RazaoSocial;
        [DataMember(Name = "address")] public string Endereco;
    }
}
