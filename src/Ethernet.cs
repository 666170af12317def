using System;

namespace Briledex
{
    /// <summary>
    /// Kept only for older callers of LerRede; the fields are filled as text, each address in
    /// the padded "010.000.000.001" form.
    /// </summary>
    [Obsolete]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Ethernet
    {
        public string IP;

        public string Mask;

        public string Gateway;

        public UInt16 Port;
    }
}
