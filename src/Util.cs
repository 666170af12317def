/*
 * Provides a lenient int parser and a lookup from a time clock serial to a model name. For
 * non-null input, neither throws: each falls back to a default or to REPinvalido.
 */
using System;

namespace Briledex
{
    static class Util
    {
        public const string REPinvalido = "modelo invalido";
        public static int GetInt(object oInt)
        {
            return GetInt(oInt, 0);
        }

        /// <summary>
        /// Returns nDefault for null, DBNull, blank or unparsable input. For example, " R$ 1.234,56
        /// " is trimmed, loses its dots and spaces, and loses "R$" after upper-casing to leave
        /// "1234,56"; it is then cut at the comma to "1234", which parses to 1234.
        /// </summary>
        public static int GetInt(object oInt, int nDefault)
        {
            try
            {
                if (oInt == DBNull.Value || oInt == null)
                    return nDefault;
                string str = oInt.ToString().Trim();
                if (str == "")
                    return nDefault;
                str = str.Replace(".", "");
                str = str.Replace(" ", "");
                str = str.ToUpper().Replace("R$", "");
                // Only a comma after the first character cuts the decimals. For ",5" the index is
                // 0, so nothing is cut, the parse fails, and nDefault is returned.
                int n = str.IndexOf(",");
                if (n > 0)
                    str = str.Substring(0, n);
                return int.Parse(str);
            }
            catch
            {
                return nDefault;
            }
        }

        private static string[,] RepModelos = new string[,]
            {
                { "00046" , "ID BIO"},
                { "00196" , "iDX Mult"},
                { "00210" , "iDX Card"},
                { "00211" , "iDX Bio"},
                { "00001" , "iDClass TESTE"},
                { "00368" , "iDClass Barras S"},
                { "00367" , "iDClass Barras"},
                { "00370" , "iDClass Prox S"},
                { "00371" , "iDClass Bio"},
                { "00372" , "iDClass Bio S"},
                { "00373" , "iDClass Bio Barras"},
                { "00374" , "iDClass Bio Barras S"},
                { "00375" , "iDClass Bio Prox"},
                { "00376" , "iDClass Bio Prox S"},
                { "00377" , "iDClass Mult"},
                { "00378" , "iDClass Mult S"},
                { "37377" , "iDClass 373 Mult"},
                { "37375" , "iDClass 373 Bio Prox"},
                { "37373" , "iDClass 373 Bio Barras"},
                { "37371" , "iDClass 373 Bio"},
                { "37369" , "iDClass 373 Prox"},
                { "37367" , "iDClass 373 Barras"},
                { "00888" , "iDClass Facial"},
                { "00889" , "iDClass Facial S"}
            };
        /// <summary>
        /// Only a 17-character all-digit serial starting with 00014 or 37300 is looked up. For
        /// example, "00014003710000001" gives the code "00371" from characters five to nine, which
        /// maps to "iDClass Bio". Any other serial gives REPinvalido.
        /// </summary>
        public static string ValidaModeloREP(String SN)
        {
            long tmp;
            if (SN.Length == 17 && long.TryParse(SN, out tmp))
            {
                if (SN.StartsWith("00014") || SN.StartsWith("37300"))
                {
                    String s = SN.Substring(5, 5);
                    // Length counts every element of the two-column table, so halving it gives the
                    // number of rows.
                    for (int i = 0; i < RepModelos.Length / 2; i++)
                        if (RepModelos[i, 0] == s)
                            return RepModelos[i, 1];
                }
            }
            return Util.REPinvalido;
        }
    }
}
