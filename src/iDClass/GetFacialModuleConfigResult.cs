/*
 * Status response with facial module settings: three integers and a calibration state string. The
 * JSON keys match SetFacialModuleConfigRequest.
 */
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    [DataContract]
    public class GetFacialModuleConfigResult : StatusResult
    {
        [DataMember(Name = "identification_distance")] public int IdentificationDistance;
        [DataMember(Name = "leds_brightness")] public int LedsBrightness;
        [DataMember(Name = "led_activation_ambient_brightness")] public int LedActivationBrightness;
        [DataMember(Name = "calibration_state")] public string CalibrationState;
    }
}
