using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace Briledex
{
    /// <summary>
    /// Process-wide HTTP relaxations plus the certificate callback set on each RestJSON request.
    /// </summary>
    public static class SSLValidator
    {
        // Method that accepts the device's SSL certificate, set by RestJSON on its own requests only
        public static bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returns true whatever the chain or policy errors.
            return true;
        }

        // Method that relaxes the HTTP settings; the host program's certificate validation is left as it is
        public static void OverrideValidation()
        {
            // Applies to ServicePoints created after this point, across the whole process.
            ServicePointManager.Expect100Continue = false;
            //Enable header without Strict check
            SetAllowUnsafeHeaderParsing20();
        }

        /// <summary>
        /// Reaches the framework's internal settings by reflection. Returns false, changing
        /// nothing, when the assembly, type, instance or field is not found. When it succeeds, the
        /// change applies to the whole process.
        /// </summary>
        public static bool SetAllowUnsafeHeaderParsing20()
        {
            // Get the assembly that contains the internal class
            Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
            if (aNetAssembly != null)
            {
                // Use the assembly in order to get the internal type for the internal class
                Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (aSettingsType != null)
                {
                    // Use the internal static property to get an instance of the internal settings class.
                    // If the static instance isn't created allready the property will create it for us.
                    object anInstance = aSettingsType.InvokeMember("Section",
                      BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });

                    if (anInstance != null)
                    {
                        // Locate the private bool field that tells the framework if unsafe header parsing is allowed
                        FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, true);
                            return true;
                        }

                    }

                }
            }
            return false;
        }
    }

}
