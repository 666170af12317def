/*
 * Plain value-type members are left out whenever they hold their default, so PIS or CPF 0,
 * Matricula 0, TemplatesCount 0 and RemoveTemplates false can never be sent. Nullable members are
 * left out only when null, so Codigo 0 or Admin false are still sent. Setting only one of PIS and
 * CPF therefore sends only that key.
 */
using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    /// <summary>
    /// Every member left unset stays out of the JSON, so an update changes only what it sends.
    /// </summary>
    [DataContract]
    public class User
    {
        [DataMember(Name = "pis", EmitDefaultValue = false)] public UInt64 PIS { get; set; }
        [DataMember(Name = "cpf", EmitDefaultValue = false)] public UInt64 CPF { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Nome { get; set; }
        [DataMember(Name = "password", EmitDefaultValue = false)] public string Senha { get; set; }
        [DataMember(Name = "bars", EmitDefaultValue = false)] public string Barras { get; set; }
        [DataMember(Name = "code", EmitDefaultValue = false)] public UInt32? Codigo { get; set; }
        [DataMember(Name = "rfid", EmitDefaultValue = false)] public Int64? RfId { get; set; }
        [DataMember(Name = "admin", EmitDefaultValue = false)] public bool? Admin { get; set; }
        [DataMember(Name = "registration", EmitDefaultValue = false)] public Int64 Matricula { get; set; }
        /// <summary>
        /// A null array is left out, but an empty array is not the default value, so it is sent.
        /// </summary>
        [DataMember(Name = "templates", EmitDefaultValue = false)] public string[] Templates { get; set; }
        [DataMember(Name = "templates_count", EmitDefaultValue = false)] public int TemplatesCount { get; set; }
        [DataMember(Name = "remove_templates", EmitDefaultValue = false)] public bool RemoveTemplates { get; set; }
        [DataMember(Name = "image", EmitDefaultValue = false)] public string ImageB64 { get; set; }
        [DataMember(Name = "image_timestamp", EmitDefaultValue = false)] public UInt32? ImageTimestamp { get; set; }
        [DataMember(Name = "has_face", EmitDefaultValue = false)] public bool? PossuiFace { get; set; }
    }
}
