/*
 * Tests the round trip of user and fingerprint files through IEvmeLinUsb. Data is added between
 * IniciaGravacao and FinalizarGravacao, and a fresh reader gets it back with CarregarUsuarios,
 * LerUsuario, CarregarTemplatesUsuario and LerTemplate, in that order. The second test checks the
 * GetLastError text for out-of-order calls, limits, bad input, a missing fingerprint file and a
 * truncated user file. Each test instance works in its own temporary directory, which is created
 * in the constructor and deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Briledex;
using Xunit;

namespace Briledex.Tests
{
    public class UsbTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
        /// directory and parallel tests never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "evmelin-usb-" + Guid.NewGuid().ToString("N"));
        string Usuarios => Path.Combine(dir, "usuarios.dat");
        string Digitais => Path.Combine(dir, "digitais.dat");

        public UsbTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// The recursive delete also removes the .dat files the test wrote, so nothing is left
        /// behind.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        static byte[] Template(byte semente, int tamanho)
        {
            // Each byte is seed + 7·i, truncated to a byte. With seed 1 this gives 1, 8, 15, and
            // so on; at i = 37 the sum is 260, which wraps to 4. This makes each template distinct
            // and easy to check again.
            return Enumerable.Range(0, tamanho).Select(i => (byte)(semente + i * 7)).ToArray();
        }

        [Fact]
        public void GravaELeDoisUsuariosComDigitais()
        {
            IEvmeLinUsb usb = new EvmeLinUsb();
            usb.IniciaGravacao();
            Assert.True(usb.AdicionarUsuario(12345678901L, "João Ção", 7, "123", "BAR1", 99, 1));
            Assert.True(usb.AdicionarUsuario(98765432109L, "Zé", 8, "", "", 0, 0));
            Assert.True(usb.AdicionarTemplate(12345678901L, Template(1, 600)));
            Assert.True(usb.AdicionarTemplateStr(12345678901L, Convert.ToBase64String(Template(2, 4087))));
            Assert.True(usb.AdicionarTemplate(98765432109L, Template(3, 10)));
            Assert.True(usb.FinalizarGravacao(Usuarios, Digitais));
            // User records are a fixed 92 bytes, so two users give 184 bytes.
            Assert.Equal(2 * 92, new FileInfo(Usuarios).Length);
            // Every template takes a fixed 4087-byte slot whatever its input length, so three
            // templates give 12261 bytes.
            Assert.Equal(3 * 4087, new FileInfo(Digitais).Length);

            IEvmeLinUsb leitor = new EvmeLinUsb();
            Assert.True(leitor.CarregarUsuarios(Usuarios, Digitais, out int n, out bool leuDigitais));
            Assert.Equal(2, n);
            Assert.True(leuDigitais);
            Assert.True(leitor.LerUsuario(out long pis, out string nome, out uint codigo, out string senha, out string barras, out ulong rfid, out int priv, out int ntmpl));
            // The first user reports 2 templates: the 600-byte one and the 4087-byte one.
            Assert.Equal((12345678901L, "João Ção", 7u, "123", "BAR1", 99ul, 1, 2), (pis, nome, codigo, senha, barras, rfid, priv, ntmpl));
            Assert.True(leitor.LerUsuario(out pis, out nome, out codigo, out senha, out barras, out rfid, out priv, out ntmpl));
            Assert.Equal((98765432109L, "Zé", 1), (pis, nome, ntmpl));
            // The read cursor is used up after the last user.
            Assert.False(leitor.LerUsuario(out pis, out nome, out codigo, out senha, out barras, out rfid, out priv, out ntmpl));

            Assert.True(leitor.CarregarTemplatesUsuario(12345678901L, out int nt));
            Assert.Equal(2, nt);
            Assert.True(leitor.LerTemplate(out byte[] t1));
            Assert.Equal(Template(1, 600), t1.Take(600).ToArray());
            // The 600-byte template comes back padded with zero bytes to fill its slot.
            Assert.All(t1.Skip(600), b => Assert.Equal(0, b));
            Assert.True(leitor.LerTemplateStr(out string t2));
            Assert.Equal(Template(2, 4087), Convert.FromBase64String(t2));
            // Only two templates were loaded for this user, so a third read fails.
            Assert.False(leitor.LerTemplate(out _));
            Assert.True(leitor.CarregarTemplatesUsuario(98765432109L, out nt));
            Assert.True(leitor.LerTemplate(out byte[] t3));
            Assert.Equal(Template(3, 10), t3.Take(10).ToArray());
        }

        [Fact]
        public void ErrosDosArquivosUsb()
        {
            IEvmeLinUsb usb = new EvmeLinUsb();
            // Out of order: nothing started.
            Assert.False(usb.AdicionarUsuario(1, "A", 0, "", "", 0, 0));
            Assert.Equal("IniciaGravacao precisa ser chamada antes!", usb.GetLastError());
            Assert.False(usb.LerUsuario(out _, out _, out _, out _, out _, out _, out _, out _));
            Assert.Equal("CarregarUsuarios() precisa ser chamada antes!", usb.GetLastError());

            usb.IniciaGravacao();
            Assert.True(usb.AdicionarUsuario(555, "Sem Digital", 1, "", "", 0, 0));
            // Ten templates are the most one user may hold.
            for (byte i = 0; i < 10; i++)
                Assert.True(usb.AdicionarTemplate(555, Template(i, 20)));
            Assert.False(usb.AdicionarTemplate(555, Template(11, 20)));
            Assert.Equal("Tentativa de adicionar mais de 10 digitais nesse usuário!", usb.GetLastError());
            Assert.False(usb.AdicionarTemplateStr(555, "não é base64!"));
            Assert.StartsWith("Exceção: ", usb.GetLastError());
            // PIS 556 was never added, so a template for it is refused.
            Assert.False(usb.AdicionarTemplate(556, Template(0, 20)));

            // A user file written without its fingerprint file reads with no templates.
            Assert.True(usb.FinalizarGravacao(Usuarios, null));
            // A null fingerprint path on write and an empty one on read are both accepted, and
            // leuDigitais reports that no templates were read.
            Assert.True(usb.CarregarUsuarios(Usuarios, "", out int n, out bool leuDigitais));
            Assert.Equal(1, n);
            Assert.False(leuDigitais);
            Assert.True(usb.LerUsuario(out long pis, out string nome, out _, out _, out _, out _, out _, out int ntmpl));
            Assert.Equal((555L, "Sem Digital", 0), (pis, nome, ntmpl));
            // A known user with no templates still succeeds, with a count of 0.
            Assert.True(usb.CarregarTemplatesUsuario(555, out int nt));
            Assert.Equal(0, nt);
            Assert.False(usb.LerTemplate(out _));
            Assert.False(usb.CarregarTemplatesUsuario(777, out nt));
            Assert.Equal("PIS não encontrado!", usb.GetLastError());

            // A file that is not a whole number of records.
            File.WriteAllBytes(Usuarios, new byte[93]);
            // 93 bytes is one 92-byte record plus one stray byte, so the size check fails.
            Assert.False(usb.CarregarUsuarios(Usuarios, null, out n, out leuDigitais));
            Assert.Equal("Tamanho do arquivo de usuários inválido!", usb.GetLastError());
        }
    }
}
