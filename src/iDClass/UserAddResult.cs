/*
 * Status response for add_users; Errors pairs each failing CPF with its error text and stays null
 * when no errors key arrives.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class UserAddResult : StatusResult
    {
        [DataContract]
        public class ImageError
        {
            [DataMember(Name = "cpf")] public long cpf;
            [DataMember(Name = "error")] public string error;
        }

        [DataMember(Name = "errors", EmitDefaultValue = false)] public ImageError[] Errors;
    }
}
