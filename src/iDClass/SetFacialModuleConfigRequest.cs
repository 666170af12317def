/*
 * Session request that writes three integer facial module settings; its keys match
 * GetFacialModuleConfigResult, so values read there can be sent back.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract(Name = "set_facial_module_config")]
    public class SetFacialModuleConfigRequest : SessionRequest
    {
        [DataMember(Name = "identification_distance")] public int IdentificationDistance { get; set; }
        [DataMember(Name = "leds_brightness")] public int LedsBrightness { get; set; }
        [DataMember(Name = "led_activation_ambient_brightness")] public int LedActivationBrightness { get; set; }
    }
}
