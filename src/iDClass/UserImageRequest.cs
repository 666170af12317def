using System.Runtime.Serialization;

namespace Briledex.iDClass.Request
{
    /// <summary>
    /// The user is named by cpf in the query; the body carries the image.
    /// </summary>
    [DataContract(Name = "user_set_image")]
    public class UserSetImageRequest : SessionRequest
    {
        [DataMember(Name = "image")] public string ImageB64 { get; set; }
        [DataMember(Name = "image_timestamp")] public uint ImageTimestamp { get; set; }
    }

    [DataContract(Name = "user_get_image")]
    public class UserGetImageRequest : SessionRequest
    {
        [DataMember(Name = "cpf")] public long cpf { get; set; }
        [DataMember(Name = "raw")] public bool raw { get; set; }
    }
}
