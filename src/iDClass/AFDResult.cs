using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass
{
    /// <summary>
    /// The AFD comes as plain text, not JSON; these hold it as lines or as one string.
    /// </summary>
    [DataContract]
    public class AFDResultLines : StatusResult
    {
        public AFDResultLines(string afd)
            : base(200, "OK")
        {
            Linhas = afd.Length == 0 ? new string[0] : afd.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        public string[] Linhas;
    }

    [DataContract]
    public class AFDResultString : StatusResult
    {
        public AFDResultString(string afd)
            : base(200, "OK")
        {
            Value = afd;
        }

        public string Value;
    }
}
