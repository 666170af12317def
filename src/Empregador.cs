/*
 * Holds one employer's document number, document type code, CEI, company name and address as
 * settable properties, all filled by the constructor; the class is marked obsolete and hidden from
 * COM.
 */
using System;

namespace Briledex
{
    [Obsolete]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Empregador
    {
        public string Documento { get; set; }

        public int TipoDocumento { get; set; }

        public string CEI { get; set; }

        public string RazaoSocial { get; set; }

        public string Endereco { get; set; }
        public Empregador(string doc, int tipodoc, string cei, string razsoc, string endereco)
        {
            this.Documento = doc;
            this.TipoDocumento = tipodoc;
            this.CEI = cei;
            this.RazaoSocial = razsoc;
            this.Endereco = endereco;
        }
    }
}
