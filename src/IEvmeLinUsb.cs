/*
 * Covers a read flow and a write flow. In the read flow, CarregarUsuarios takes a users file and a
 * digitals file, reports numUsrs and leuDigitais, and the user and template reads follow. In the
 * write flow, calls are bracketed by IniciaGravacao and FinalizarGravacao, and FinalizarGravacao
 * takes the same pair of file names.
 */
using System.Runtime.InteropServices;

namespace Briledex {
  /// <summary>
  /// What COM callers see of EvmeLinUsb.
  /// </summary>
  [ComVisible(true)]
  [Guid("7b0f3a52-5c1e-4d8b-9a36-2f4e8c1d6a90")]
  public interface IEvmeLinUsb {
    string GetLastError();
    bool CarregarUsuarios(string fileNameUsuarios, string fileNameDigitais, out int numUsrs, out bool leuDigitais);
    bool LerUsuario(out long pis, out string nome, out uint codigo, out string senha, out string barras, out ulong rfid, out int privilegios, out int num_templates);
    bool CarregarTemplatesUsuario(long pis, out int num_templates);
    bool LerTemplate(out byte[] template_bin);
    bool LerTemplateStr(out string template_base64);
    void IniciaGravacao();
    bool AdicionarUsuario(long pis, string nome, uint codigo, string senha, string barras, ulong rfid, int privilegios);
    bool AdicionarTemplate(long pis, byte[] template_bin);
    bool AdicionarTemplateStr(long pis, string template_base64);
    bool FinalizarGravacao(string fileNameUsuarios, string fileNameDigitais);
  }
}
