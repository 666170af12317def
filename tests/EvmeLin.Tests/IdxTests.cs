/*
 * Exercises EvmeLin against a Rep through its iDX port, with passcode 1234 set on the Rep and used
 * by el in the constructor. Each test writes through el, reads the values back, and checks edge
 * cases: rejected input, values cut to length, missing users and a busy device. The static helpers
 * Template and Dedo build fingerprint data and images; IdClassTests reuses them. LastLog is read
 * after failures to check the message left by the failing call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using RepDevice;
using Xunit;

namespace Briledex.Tests
{
    public class IdxTests : IDisposable
    {
        readonly Rep rep = new Rep();
        readonly EvmeLin el = new EvmeLin();

        public IdxTests()
        {
            rep.Passcode = 1234;
            rep.Iniciar();
            Assert.Equal(EvmeLin.ErrosRep.OK, el.Conectar("127.0.0.1", rep.IdxPort, 1234));
        }

        public void Dispose()
        {
            el.Desconectar();
            rep.Parar();
        }

        /// <summary>
        /// Fills tamanho bytes with (semente*13 + i) truncated to a byte, writes "ICRS2" over the
        /// first five, and stores tamanho big-endian in bytes 6 to 9. For example, Template(1, 300)
        /// puts 0, 0, 1, 44 in those four bytes.
        /// </summary>
        internal static byte[] Template(byte semente, int tamanho)
        {
            var t = Enumerable.Range(0, tamanho).Select(i => (byte)(semente * 13 + i)).ToArray();
            System.Text.Encoding.ASCII.GetBytes("ICRS2").CopyTo(t, 0);
            t[6] = (byte)(tamanho >> 24); t[7] = (byte)(tamanho >> 16); t[8] = (byte)(tamanho >> 8); t[9] = (byte)tamanho;
            return t;
        }

        [Fact]
        public void ConectaIdentificaEDesconecta()
        {
            var logs = new List<string>();
            IEvmeLin outro = new EvmeLin();
            ((EvmeLin)outro).Log += logs.Add;
            rep.RepVer = 258;
            Assert.Equal(EvmeLin.ErrosRep.OK, outro.Conectar_vb6("127.0.0.1", rep.IdxPort, "1234"));
            Assert.True(outro.GetModeloVersao(out string modelo));
            Assert.Equal("iDX Bio 1.18", modelo);
            Assert.Equal("127.0.0.1", outro.IP);
            // On iDX the IP stays the bare address and no iDClass session is created.
            Assert.Null(outro.iDClassSession);
            Assert.Contains("Autenticado com REP, versão do REP: 258", logs);
            Assert.True(outro.GetLastLog(out string ultimo));
            Assert.Equal(logs.Last(), ultimo);
            outro.Desconectar();
            Assert.False(outro.m_IsConnected);
            Assert.False(outro.GetModeloVersao(out _));

            // A wrong passcode fails, and so does the right passcode once the Rep's RepVer changes
            // from 258 to 77, so the version is checked during Conectar.
            Assert.Equal(EvmeLin.ErrosRep.ErroAutenticacao, new EvmeLin().Conectar("127.0.0.1", rep.IdxPort, 999));
            rep.RepVer = 77;
            Assert.Equal(EvmeLin.ErrosRep.ErroAutenticacao, new EvmeLin().Conectar("127.0.0.1", rep.IdxPort, 1234));
        }

        [Fact]
        public void LeInformacoes()
        {
            rep.Marcar(1);
            rep.Marcar(2);
            // The Rep was powered on 100 seconds ago, and iDX reports uptime in seconds, so 100 to
            // 110 allows for test run time.
            rep.Ligado = DateTime.Now.AddSeconds(-100);
            Assert.True(el.LerInfo(out string sn, out uint tam, out uint restante, out uint uptime, out uint cortes, out uint acumulado, out uint nsr));
            // Two marks on a 3000 roll leave 2998, with two cuts, two in the running total and NSR
            // 2.
            Assert.Equal(("00014003711234567", 3000u, 2998u, 2u, 2u, 2u), (sn, tam, restante, cortes, acumulado, nsr));
            Assert.InRange(uptime, 100u, 110u);
            Assert.True(el.LerInfo_v2(out sn, out tam, out restante, out uptime, out cortes, out acumulado, out nsr, out _, out _, out _));
            Assert.Equal(2998u, restante);
            Assert.True(el.LerInfo_vb6(out sn, out string stam, out string srest, out _, out string scortes, out _, out string snsr));
            Assert.Equal(("3000", "2998", "2", "2"), (stam, srest, scortes, snsr));
        }

        [Fact]
        public void GravaELeDataHora()
        {
            Assert.True(el.GravarDataHora(2031, 5, 6, 7, 8, 9, out bool gravou) && gravou);
            Assert.True(el.LerDataHora(out int a, out int m, out int d, out int h, out int mi, out int s));
            Assert.Equal((2031, 5, 6, 7, 8), (a, m, d, h, mi));
            // The clock keeps running after the write, so seconds may read from 9 to 12.
            Assert.InRange(s, 9, 12);
            Assert.True(el.GravarDataHora(new DateTime(2030, 1, 2, 3, 4, 5)));
            Assert.InRange(el.LerDataHora(), new DateTime(2030, 1, 2, 3, 4, 5), new DateTime(2030, 1, 2, 3, 4, 8));
            Assert.True(el.GravarDataHora671(2029, 12, 31, 23, 0, 0, -3, out gravou) && gravou);
            Assert.True(el.LerDataHora671(out a, out m, out d, out h, out _, out _, out int fuso));
            // The fifth value compared is fuso: it reads 0 on iDX even after writing -3.
            Assert.Equal((2029, 12, 31, 23, 0), (a, m, d, h, fuso));
        }

        [Fact]
        public void GravaELeHorarioDeVerao()
        {
            Assert.True(el.GravarConfigHVerao(2030, 10, 20, 2031, 2, 15, out bool gravou) && gravou);
            Assert.True(el.LerConfigHVerao(out int ia, out int im, out int id, out int fa, out int fm, out int fd));
            Assert.Equal((2030, 10, 20, 2031, 2, 15), (ia, im, id, fa, fm, fd));
            // Zeros for the end date are stored and read back as zeros while the start year stays
            // 2030.
            Assert.True(el.GravarConfigHVerao(2030, 10, 20, 0, 0, 0, out gravou) && gravou);
            Assert.True(el.LerConfigHVerao(out ia, out _, out _, out fa, out fm, out fd));
            Assert.Equal((2030, 0, 0, 0), (ia, fa, fm, fd));
        }

        [Fact]
        public void GravaELeRede()
        {
            Assert.True(el.GravarConfigRede("127.0.0.20", "255.255.0.0", "127.0.0.1", 3000, out bool gravou) && gravou);
            Assert.True(el.LerConfigRede(out string ip, out string mascara, out string gw, out ushort porta));
            Assert.Equal(("127.0.0.20", "255.255.0.0", "127.0.0.1", (ushort)3000), (ip, mascara, gw, porta));
            Assert.True(el.GravarConfigRede_vb6("127.0.0.21", "255.0.0.0", "127.0.0.2", 3001, out gravou) && gravou);
            Assert.True(el.LerConfigRede_vb6(out ip, out _, out _, out int p));
            Assert.Equal(("127.0.0.21", 3001), (ip, p));
#pragma warning disable 612
            // The obsolete GravarRede accepts zero-padded octets and a comma-separated mask, and
            // LerRede returns all three addresses as zero-padded dotted text.
            Assert.True(el.GravarRede("127.000.000.022", "255,0,0,0", "127.0.0.1", 3002));
            Ethernet e = el.LerRede();
#pragma warning restore 612
            Assert.Equal(("127.000.000.022", "255.000.000.000", "127.000.000.001", (ushort)3002), (e.IP, e.Mask, e.Gateway, e.Port));
            // An octet of 256 is rejected with "IP inválido!", and so are a five-octet address and
            // port 70000, which is above 65535.
            Assert.False(el.GravarConfigRede("127.0.0.256", "255.0.0.0", "127.0.0.1", 1, out gravou));
            Assert.Equal("GravarConfigRede: IP inválido!", el.LastLog());
            Assert.False(el.GravarConfigRede("127.0.0.1.5", "255.0.0.0", "127.0.0.1", 1, out gravou));
            Assert.False(el.GravarConfigRede_vb6("127.0.0.1", "255.0.0.0", "127.0.0.1", 70000, out gravou));
        }

        [Fact]
        public void GravaELeEmpregador()
        {
            Assert.True(el.GravarEmpregador("12.345.678/0001-90".Replace("/", ""), 1, "123.456.789.012", "Padaria São João", "Rua Açaí, 1", out bool gravou) && gravou);
            Assert.True(el.LerEmpregador(out string doc, out int tipo, out string cei, out string razao, out string end));
            Assert.Equal(("12345678000190", 1, "123456789012", "Padaria São João", "Rua Açaí, 1"), (doc, tipo, cei, razao, end));
#pragma warning disable 618
            // A 200-character name is accepted, and the name read back is cut to 151 characters.
            Assert.True(el.GravarEmpregador("12345678909", 2, "0", new string('x', 200), "E"));
            Empregador emp = el.LerEmpregador();
#pragma warning restore 618
            Assert.Equal(("12345678909", 2, 151), (emp.Documento, emp.TipoDocumento, emp.RazaoSocial.Length));
            // Document type 3 and the non-numeric document "12A" are rejected; the last failure
            // logs "Documento inválido!".
            Assert.False(el.GravarEmpregador("1", 3, "0", "R", "E", out gravou));
            Assert.False(el.GravarEmpregador("12A", 1, "0", "R", "E", out gravou));
            Assert.Equal("GravarEmpregador: Documento inválido!", el.LastLog());
        }

        [Fact]
        public void GravaListaLeERemoveUsuarios()
        {
            // Above Int32.MaxValue, so PIS values past 32 bits must survive the write and
            // read-back.
            const long grande = 5000000000L + 123;
            Assert.True(el.GravarUsuario(12345678901, "Ana Lúcia", 10, "1234", "B1", 77, 1, out bool gravou) && gravou);
            // A 60-character name is stored and comes back cut to 52 characters.
            Assert.True(el.GravarUsuario(grande, new string('N', 60), 11, "", "", 0, 0, out gravou) && gravou);
            Assert.True(el.GravarUsuario_vb6("33333333333", "Caio", 12, "9", "", 5, 0, out gravou) && gravou);
            Assert.True(el.GravarTemplateUsuario(grande, Template(1, 300), out gravou) && gravou);

            Assert.True(el.CarregarUsuarios(true, out int n));
            Assert.Equal(3, n);
            var lidos = new List<(long, string, int)>();
            while (el.LerUsuario(out long pis, out string nome, out int cod, out _, out _, out _, out _, out int ndig))
                lidos.Add((pis, nome, ndig));
            // Users come back in write order; only grande has a template, so its finger count is
            // 1.
            Assert.Equal(new[] { (12345678901L, "Ana Lúcia", 0), (grande, new string('N', 52), 1), (33333333333L, "Caio", 0) }, lidos);
            Assert.True(el.CarregarUsuarios(false, out n));
            Assert.True(el.LerUsuario_vb6(out string spis, out _, out _, out _, out _, out _, out _, out int nd));
            Assert.Equal(("12345678901", 0), (spis, nd));
#pragma warning disable 618
            DataTable dt = el.Usuarios;
#pragma warning restore 618
            Assert.Equal(3, dt.Rows.Count);
            // The DataTable's PIS column holds an unsigned long, so the value is compared as
            // ulong.
            Assert.Equal((ulong)grande, dt.Rows[1]["PIS"]);

            Assert.True(el.LerDadosUsuario(12345678901, out string nm, out int codigo, out string senha, out string barras, out uint rfid, out int priv));
            Assert.Equal(("Ana Lúcia", 10, "1234", "B1", 77u, 1), (nm, codigo, senha, barras, rfid, priv));
            Assert.True(el.LerDadosUsuario_vb6(grande.ToString(), out nm, out _, out _, out _, out _, out _));
            Assert.Equal(new string('N', 52), nm);
            // Removing a user that is already gone still returns true but with removeu false, and
            // a lookup of it logs "Usuário não encontrado no REP".
            Assert.True(el.RemoverUsuario(12345678901, out bool removeu) && removeu);
            Assert.True(el.RemoverUsuario_vb6("33333333333", out removeu) && removeu);
            Assert.False(el.LerDadosUsuario(12345678901, out _, out _, out _, out _, out _, out _));
            Assert.Equal("Usuário não encontrado no REP", el.LastLog());
            Assert.True(el.RemoverUsuario(12345678901, out removeu));
            Assert.False(removeu);

            // grande plus 149 new users make 150; each removal then lowers the loaded count by
            // one.
            for (int i = 0; i < 149; i++)
                Assert.True(el.GravarUsuario(20000000000 + i, "U" + i, i, "", "", 0, 0, out gravou));
            Assert.True(el.CarregarUsuarios(false, out n));
            Assert.Equal(150, n);
            Assert.True(el.RemoverUsuario(grande, out removeu));
            Assert.True(el.CarregarUsuarios(false, out n));
            Assert.Equal(149, n);
            Assert.True(el.RemoverUsuario(20000000000, out removeu));
            Assert.True(el.CarregarUsuarios(false, out n));
            Assert.Equal(148, n);
        }

        [Fact]
        public void GravaLeEApagaDigitais()
        {
            var t1 = Template(1, 500);
            var t2 = Template(2, 1300);
            Assert.True(el.GravarUsuario(111, "Admin", 1, "", "", 0, 1, out bool gravou));
            Assert.True(el.GravarTemplateUsuario(111, t1, out gravou) && gravou);
            // The _vb6 variant takes the PIS as text and the template as Base64; "***" is not
            // Base64 and is refused.
            Assert.True(el.GravarTemplateUsuarioStr_vb6("111", Convert.ToBase64String(t2), out gravou) && gravou);
            Assert.False(el.GravarTemplateUsuarioStr(111, "***", out gravou));

            Assert.True(el.CarregarTemplatesUsuario(111, out int n));
            Assert.Equal(2, n);
            Assert.True(el.LerTemplate(out byte[] l1));
            // Only the leading bytes are compared because templates read from iDX may come back
            // longer than written.
            Assert.Equal(t1, l1.Take(500));
            Assert.True(el.LerTemplateStr(out string l2));
            Assert.Equal(t2, Convert.FromBase64String(l2).Take(1300));
            Assert.False(el.LerTemplate(out _));
            Assert.True(el.CarregarTemplatesUsuario_vb6("111", out n));
#pragma warning disable 618
            // The joined string splits into three pieces for the two templates; only the first is
            // checked.
            var valores = el.TemplatesValues.Split(';');
#pragma warning restore 618
            Assert.Equal(3, valores.Length);
            Assert.Equal(t1, Convert.FromBase64String(valores[0]).Take(500));

            Assert.True(el.ApagarTemplatesUsuario(111, out bool apagou) && apagou);
            Assert.True(el.CarregarTemplatesUsuario(111, out n));
            Assert.Equal(0, n);
            // Erasing the templates of unknown user 999 returns true with apagou false.
            Assert.True(el.ApagarTemplatesUsuario_vb6("999", out apagou));
            Assert.False(apagou);

            // ApagarAdmins lowers user 111's privilege from 1 to 0 without removing the user.
            Assert.True(el.ApagarAdmins(out bool ok) && ok);
            Assert.True(el.LerDadosUsuario(111, out _, out _, out _, out _, out _, out int priv));
            Assert.Equal(0, priv);
        }

        /// <summary>
        /// Only the green channel varies, as (x*y + semente*17) mod 256; for semente 1 at x 39, y
        /// 29 that is (1131 + 17) mod 256 = 124.
        /// </summary>
        internal static Bitmap Dedo(int semente)
        {
            var bmp = new Bitmap(40, 30);
            for (int y = 0; y < 30; y++)
                for (int x = 0; x < 40; x++)
                    bmp.SetPixel(x, y, Color.FromArgb(0, (x * y + semente * 17) % 256, 0));
            return bmp;
        }

        [Fact]
        public void ExtraiEJuntaDigitais()
        {
            // GetBytes yields one byte per pixel in row-major order, here 40*30 = 1200, so index
            // 29*40 + 39 is the last pixel.
            byte[] img = EvmeLin.GetBytes(Dedo(1));
            Assert.Equal(40 * 30, img.Length);
            Assert.Equal((byte)((39 * 29 + 17) % 256), img[29 * 40 + 39]);
            Assert.True(el.ExtractTemplate(img, 40, 30, out byte[] t1));
            Assert.True(EvmeLin.TemplateIsValid(t1));
            Assert.True(EvmeLin.TemplateIsValid(t1, 1, t1.Length));
            Assert.Equal(t1.Length, EvmeLin.TemplateSize(t1));
            Assert.True(el.ExtractTemplate(EvmeLin.GetBytes(Dedo(2)), 40, 30, out byte[] t2));
            Assert.NotEqual(t1, t2);
            Assert.True(el.ExtractTemplate(EvmeLin.GetBytes(Dedo(3)), 40, 30, out byte[] t3));

            Assert.True(el.JoinTemplates(t1, t2, t3, out byte[] junto));
            Assert.True(EvmeLin.TemplateIsValid(junto, 3));
            // TemplateToiDClass drops the 50 trailing zero bytes and gives the same Base64 as the
            // bare joined template.
            Assert.Equal(Convert.ToBase64String(junto), EvmeLin.TemplateToiDClass(junto.Concat(new byte[50]).ToArray()));

            // An all-zero image still returns true, but with a null template and a "Falhou!" log.
            Assert.True(el.ExtractTemplate(new byte[1200], 40, 30, out byte[] vazio));
            Assert.Null(vazio);
            Assert.Equal("Falhou! res1=-1; res2=0", el.LastLog());
            // A 100-byte zero third template returns true with a null result, while a 1301-byte
            // one makes JoinTemplates return false.
            Assert.True(el.JoinTemplates(t1, t2, new byte[100], out junto));
            Assert.Null(junto);
            Assert.False(el.JoinTemplates(t1, t2, new byte[1301], out junto));
        }

        [Fact]
        public void LeOAfdInteiro()
        {
            Assert.True(el.GravarEmpregador("12345678000190", 1, "0", "Empresa", "Rua", out _));
            Assert.True(el.GravarUsuario(12345678901, "Ana", 1, "", "", 0, 0, out _));
            for (int i = 0; i < 2100; i++)
                rep.Marcar(12345678901);
            // The employer, the user, 2100 marks and this clock write make 2103 AFD lines, and the
            // last line read is the clock-write record.
            Assert.True(el.GravarDataHora(DateTime.Now));

            Assert.True(el.BuscarAFD(1));
            var linhas = new List<string>();
            while (el.LerAFD(out string l))
                linhas.Add(l);
            Assert.Equal(rep.Afd, linhas);
            // The combined text must exceed 130*509 characters, so the read has to span more than
            // one batch.
            Assert.True(string.Concat(linhas).Length > 130 * 509);
            Assert.Equal(2103, linhas.Count);
            Assert.StartsWith("0000021034", linhas.Last());

            Assert.True(el.BuscarAFD(2000));
            Assert.True(el.LerAFD(out string l2000));
            Assert.Equal(rep.Afd[1999], l2000);
            // NSR 5000 is beyond the last record, so the search fails.
            Assert.False(el.BuscarAFD(5000));

            string completo = el.ObterCompletoAFD();
            var partes = completo.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Dropping empty pieces leaves 2105 lines: a header carrying the employer's CNPJ and
            // the serial, the 2103 records, and a closing line that starts with nines.
            Assert.Equal(2105, partes.Length);
            Assert.StartsWith("0000000001112345678000190", partes[0]);
            Assert.Contains("00014003711234567", partes[0]);
            Assert.Equal("999999999000000001000002100000000001000000001" + "9", partes.Last());
        }

        [Fact]
        public void RespondeOcupado()
        {
            // While busy, reads fail with "REP não está ocioso!" and a new connection gets
            // ErroNaoOcioso.
            rep.Ocupado = true;
            Assert.False(el.LerDataHora(out _, out _, out _, out _, out _, out _));
            Assert.Equal("REP não está ocioso!", el.LastLog());
            Assert.False(el.CarregarUsuarios(false, out _));
            Assert.Equal(EvmeLin.ErrosRep.ErroNaoOcioso, new EvmeLin().Conectar("127.0.0.1", rep.IdxPort, 1234));
        }
    }
}
