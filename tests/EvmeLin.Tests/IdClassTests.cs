/*
 * Exercises EvmeLin against a Rep through its iDClass port. Each test starts the Rep, connects el
 * as admin in the constructor and disconnects it in Dispose. The Conectar helper opens further
 * connections with a chosen password and asserts the expected result. Tests write through el, read
 * back through el or a second connection, and inspect the Rep's own state (Afd, Usuarios,
 * FusoHorario, CpfResponsavel) to confirm what reached the device. Several tests mix the generic
 * methods with the iDClass_, iDClassFacial_, 671 and _vb6 variants to show they share data and
 * read cursors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using Briledex.iDClass;
using RepDevice;
using Xunit;

namespace Briledex.Tests
{
    public class IdClassTests : IDisposable
    {
        readonly Rep rep = new Rep();
        readonly EvmeLin el;

        public IdClassTests()
        {
            rep.Iniciar();
            el = Conectar();
        }

        /// <summary>
        /// iDClass_ConfigurePort must precede Conectar; the login stays at the library default
        /// unless the caller sets iDClassLogin, as ConfiguracoesDoRelogio does.
        /// </summary>
        EvmeLin Conectar(string senha = "admin", EvmeLin.ErrosRep esperado = EvmeLin.ErrosRep.OK)
        {
            var e = new EvmeLin { iDClassPassword = senha };
            e.iDClass_ConfigurePort(rep.IdClassPort);
            Assert.Equal(esperado, e.Conectar("127.0.0.1", rep.IdClassPort));
            return e;
        }

        public void Dispose()
        {
            el.Desconectar();
            rep.Parar();
        }

        /// <summary>
        /// Small fixed byte array used as the face image; it must round-trip unchanged through
        /// CadastrarImagem and ResgatarImagem.
        /// </summary>
        static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3, 4 };

        [Fact]
        public void ConectaIdentificaEDesconecta()
        {
            rep.Facial = true;
            Assert.NotNull(el.iDClassSession);
            // On iDClass the IP property becomes the full HTTPS base address, which is used below
            // as a request prefix.
            Assert.Equal("https://127.0.0.1:" + rep.IdClassPort, el.IP);
            Assert.Equal("205 - 310", el.VersaoFW);
            Assert.Equal(("00014003711234567", "iDClass Bio", (bool?)true), (el.Serial, el.Modelo, el.IsFacial));
            Assert.True(el.GetModeloVersao(out string modelo));
            Assert.Equal("iDClass Bio 205 - 310", modelo);
            // The clock's certificate is accepted on the library's requests only, not on the caller's.
            var doChamador = WebRequest.Create(el.IP + "/get_about.fcgi");
            Assert.Equal(WebExceptionStatus.TrustFailure, Assert.Throws<WebException>(() => doChamador.GetResponse()).Status);

            // A second connection gets its own session; after Desconectar that session token is
            // rejected by the Rep when reused directly.
            var outro = Conectar();
            Assert.True(outro.LerDataHora(out _, out _, out _, out _, out _, out _));
            string sessao = outro.iDClassSession;
            outro.Desconectar();
            Assert.Null(outro.iDClassSession);
            Assert.False(outro.m_IsConnected);
            Assert.Throws<Exception>(() => RestJSON.SendJson<StatusResult>(el.IP, "get_about", sessao, rep.IdClassPort));

            // A wrong password must yield ErroAutenticacao rather than OK or a generic error.
            Conectar("errada", EvmeLin.ErrosRep.ErroAutenticacao);
            var vb = new EvmeLin();
            // iDClass_Conectar takes the full URL, login and password directly instead of reading
            // the instance's properties.
            Assert.Equal(EvmeLin.ErrosRep.OK, vb.iDClass_Conectar("https://127.0.0.1:" + rep.IdClassPort, "admin", "admin", rep.IdClassPort));
            Assert.Equal(EvmeLin.ErrosRep.ErroAutenticacao, new EvmeLin().iDClass_Conectar("https://127.0.0.1:" + rep.IdClassPort, "admin", "x", rep.IdClassPort));
        }

        [Fact]
        public void LeInformacoes()
        {
            // Powered on 7.5 minutes ago: LerInfo_v2 expects 420 and iDClass_LerInformacoesSistema
            // expects 7, so both report whole minutes.
            rep.Ligado = DateTime.Now.AddMinutes(-7.5);
            rep.Marcar(1);
            Assert.True(el.GravarUsuario(100, "A", 1, "", "", 0, 0, out _));
            // One mark plus one user with one 300-byte template give the counts asserted below:
            // one user, one template, and 2999 of 3000 left on the roll.
            Assert.True(el.GravarTemplateUsuario(100, IdxTests.Template(1, 300), out _));
            Assert.True(el.LerInfo_v2(out string sn, out uint tam, out uint restante, out uint uptime, out uint cortes, out uint acumulado, out uint nsr, out bool papel, out string fw, out string mrp));
            // On iDClass the size field reads 0 and the firmware string is split into "205" and
            // "310", while VersaoFW above reads "205 - 310".
            Assert.Equal(("00014003711234567", 0u, 2999u, 420u, 1u, 1u, 3u, true, "205", "310"), (sn, tam, restante, uptime, cortes, acumulado, nsr, papel, fw, mrp));
            Assert.True(el.LerInfo_vb6(out _, out _, out string srest, out _, out _, out _, out _));
            Assert.Equal("2999", srest);
            Assert.True(el.iDClass_LerInformacoesSistema(out int up, out int usuarios, out int templates, out _, out int c, out int bobina, out int total, out bool ok, out string pouco, out _, out _, out int ultimo));
            Assert.Equal((7, 1, 1, 1, 2999, 1, true, "0", 3), (up, usuarios, templates, c, bobina, total, ok, pouco, ultimo));
            // The facial user adds one face, so LerInfoFacial reports "1" against the default
            // maximum of "3000".
            Assert.True(el.iDClassFacial_GravarUsuario(5, "F", 0, "", 0, 0, 0, Convert.ToBase64String(Png), 9, false, out _, out _, out _));
            Assert.True(el.iDClassFacial_LerInfoFacial(out string serial, out _, out string faces, out string maximo));
            Assert.Equal(("00014003711234567", "1", "3000"), (serial, faces, maximo));
        }

        [Fact]
        public void GravaELeDataHoraEFuso()
        {
            Assert.True(el.GravarDataHora(new DateTime(2031, 5, 6, 7, 8, 9)));
            // The Rep clock keeps running after the write, so the read is allowed up to three
            // seconds later.
            Assert.InRange(el.LerDataHora(), new DateTime(2031, 5, 6, 7, 8, 9), new DateTime(2031, 5, 6, 7, 8, 12));
            Assert.True(el.GravarDataHora671(2030, 1, 2, 3, 4, 5, -3, out bool gravou) && gravou);
            Assert.True(el.LerDataHora671(out int a, out int m, out int d, out int h, out int mi, out _, out int fuso));
            Assert.Equal((2030, 1, 2, 3, 4, -3), (a, m, d, h, mi, fuso));
            // An offset of -3 reaches the Rep as "-0300"; writing 2 afterwards reads back as 2.
            Assert.Equal("-0300", rep.FusoHorario);
            Assert.True(el.GravarDataHora671(2030, 1, 2, 3, 4, 5, 2, out gravou));
            Assert.True(el.LerDataHora671(out _, out _, out _, out _, out _, out _, out fuso));
            Assert.Equal(2, fuso);
        }

        [Fact]
        public void GravaELeHorarioDeVeraoERede()
        {
            Assert.True(el.GravarConfigHVerao(2030, 10, 20, 2031, 2, 15, out bool gravou) && gravou);
            Assert.True(el.LerConfigHVerao(out int ia, out int im, out int id, out int fa, out int fm, out int fd));
            Assert.Equal((2030, 10, 20, 2031, 2, 15), (ia, im, id, fa, fm, fd));
            // Zeros for the start date are stored and read back as zeros while the end date stays
            // 2031.
            Assert.True(el.GravarConfigHVerao(0, 0, 0, 2031, 2, 15, out gravou));
            Assert.True(el.LerConfigHVerao(out ia, out im, out id, out fa, out _, out _));
            Assert.Equal((0, 0, 0, 2031), (ia, im, id, fa));

            Assert.True(el.GravarConfigRede("127.0.0.20", "255.255.0.0", "127.0.0.1", 1, out gravou) && gravou);
            // GravarConfigRedeV2 overwrites what GravarConfigRede wrote, and LerConfigRede then
            // reports the V2 address and port 8080, so both paths share one network setting.
            Assert.True(el.GravarConfigRedeV2("127.0.0.21", "255.0.0.0", "127.0.0.2", 8080, true));
            Assert.True(el.LerConfigRedeV2(out string ip, out string mascara, out string gw, out int porta, out bool? dhcp));
            Assert.Equal(("127.0.0.21", "255.0.0.0", "127.0.0.2", 8080, (bool?)true), (ip, mascara, gw, porta, dhcp));
            Assert.True(el.LerConfigRede(out ip, out _, out _, out ushort p));
            Assert.Equal(("127.0.0.21", (ushort)8080), (ip, p));
            // A three-octet address and an octet of 999 are both rejected.
            Assert.False(el.GravarConfigRede("127.0.0", "255.0.0.0", "127.0.0.1", 1, out gravou));
            Assert.False(el.GravarConfigRedeV2("127.0.0.999", "255.0.0.0", "127.0.0.1", 1, false));
        }

        [Fact]
        public void GravaELeEmpregador()
        {
            // Punctuation is stripped: "12.345.678-000190" reads back as "12345678000190" and
            // "12.345" as "12345"; the sixth value reads back as "1".
            Assert.True(el.GravarEmpregador("12.345.678-000190", 1, "12.345", "Padaria São João", "Rua Açaí", out bool gravou) && gravou);
            Assert.True(el.iDClass_LerEmpregador(out string doc, out int tipo, out string cei, out string razao, out string end, out string cpf));
            Assert.Equal(("12345678000190", 1, "12345", "Padaria São João", "Rua Açaí", "1"), (doc, tipo, cei, razao, end, cpf));
            // iDClass_GravarEmpregador also stores the responsible CPF, parsed from
            // "987.654.321-00" to 98765432100 on the Rep.
            Assert.True(el.iDClass_GravarEmpregador("123.456.789-09", 2, "0", "Maria", "Rua B", "987.654.321-00", out gravou) && gravou);
            Assert.True(el.LerEmpregador(out doc, out tipo, out _, out razao, out _));
            Assert.Equal(("12345678909", 2, "Maria"), (doc, tipo, razao));
            Assert.Equal(98765432100ul, rep.CpfResponsavel);
            // The plain GravarEmpregador leaves the Rep's responsible CPF as it was.
            Assert.True(el.GravarEmpregador("1", 1, "0", "R", "E", out gravou));
            Assert.Equal(98765432100ul, rep.CpfResponsavel);
            // Document type 0 and a non-numeric CPF "abc" are rejected.
            Assert.False(el.GravarEmpregador("1", 0, "0", "R", "E", out gravou));
            Assert.False(el.iDClass_GravarEmpregador("1", 1, "0", "R", "E", "abc", out gravou));
        }

        [Fact]
        public void UsuariosPorPis()
        {
            Assert.True(el.GravarUsuario(12345678901, "Ana Lúcia", 10, "12", "B1", 77, 1, out bool gravou) && gravou);
            // The first write of a PIS adds an AFD record containing "I" and the PIS zero-padded
            // to 12 digits; a rewrite of the same PIS adds an "A" record.
            Assert.Equal("0000000015", rep.Afd.Last().Substring(0, 10));
            Assert.Contains("I012345678901Ana Lúcia", rep.Afd.Last());
            Assert.True(el.GravarUsuario(12345678901, "Ana Maria", 11, "12", "B1", 77, 0, out gravou) && gravou);
            Assert.Contains("A012345678901Ana Maria", rep.Afd.Last());
            for (int i = 0; i < 120; i++)
                Assert.True(el.iDClass_GravarUsuario(20000000000 + i, "U" + i, i, i, "", "", 0, 0, null, out gravou));

            // 120 new users plus Ana, whose rewrite replaced her rather than adding a second
            // entry, give 121.
            Assert.True(el.CarregarUsuarios(true, out int n));
            Assert.Equal(121, n);
            var lidos = new List<long>();
            // LerUsuario returns false once the loaded list is exhausted; the users come back in
            // write order, so the last PIS is 20000000119.
            while (el.LerUsuario(out long pis, out _, out _, out _, out _, out _, out _, out _))
                lidos.Add(pis);
            Assert.Equal(121, lidos.Count);
            Assert.Equal(20000000119, lidos.Last());
#pragma warning disable 618
            DataTable dt = el.Usuarios;
#pragma warning restore 618
            Assert.Equal(121, dt.Rows.Count);
            // Row 0 holds "Ana Maria", confirming the rewrite changed the name in place.
            Assert.Equal("Ana Maria", dt.Rows[0]["Nome"]);

            var novo = new EvmeLin();
            novo.iDClass_ConfigurePort(rep.IdClassPort);
            novo.Conectar("127.0.0.1", rep.IdClassPort);
            // novo reads without calling CarregarUsuarios first, and its next iDClass_LerUsuario
            // returns U0, so both read methods share a single cursor.
            Assert.True(novo.LerUsuario_vb6(out string spis, out string nome, out int cod, out _, out _, out uint rfid, out _, out _));
            Assert.Equal(("12345678901", "Ana Maria", 11, 77u), (spis, nome, cod, rfid));
            Assert.True(novo.iDClass_LerUsuario(out _, out nome, out long matr, out _, out _, out _, out _, out _, out _));
            Assert.Equal(("U0", 0L), (nome, matr));

            Assert.True(el.LerDadosUsuario(20000000005, out nome, out cod, out _, out _, out _, out _));
            Assert.Equal(("U5", 5), (nome, cod));
            Assert.True(novo.iDClass_LerDadosUsuario(20000000007, out nome, out matr, out _, out _, out _, out _, out _, out _));
            Assert.Equal(("U7", 7L), (nome, matr));
            // After removal, the _vb6 lookup and a second removal both return false on iDClass.
            Assert.True(el.RemoverUsuario(12345678901, out bool removeu) && removeu);
            Assert.False(el.LerDadosUsuario_vb6("12345678901", out _, out _, out _, out _, out _, out _));
            Assert.False(el.RemoverUsuario_vb6("12345678901", out removeu));
            novo.Desconectar();
        }

        [Fact]
        public void UsuariosPorCpf()
        {
            Assert.True(el.GravarUsuario671(12345678909, "Bia", 3, "1", "B", 9, 1, out bool gravou) && gravou);
            // The 671 variants key users by CPF; the second Bia write updates her, so the Rep
            // still holds two users.
            Assert.True(el.iDClass_GravarUsuario671(98765432100, "Caio", 77, 4, "", "", 0, 0, new[] { Convert.ToBase64String(IdxTests.Template(1, 100)) }, out gravou) && gravou);
            Assert.True(el.GravarUsuario671(12345678909, "Beatriz", 3, "1", "B", 9, 1, out gravou) && gravou);
            Assert.Equal(2, rep.Usuarios.Count);

            Assert.True(el.CarregarUsuarios671(true, out int n));
            Assert.Equal(2, n);
            Assert.True(el.LerUsuario671(out long cpf, out string nome, out _, out _, out _, out _, out int priv, out int ndig));
            // Users are read in insertion order: Beatriz first with privilege 1 and no templates,
            // then Caio with matricula 77 and one template, then false.
            Assert.Equal((12345678909L, "Beatriz", 1, 0), (cpf, nome, priv, ndig));
            Assert.True(el.iDClass_LerUsuario671(out cpf, out nome, out long matr, out _, out _, out _, out _, out _, out string[] t));
            Assert.Equal((98765432100L, "Caio", 77L, 1), (cpf, nome, matr, t.Length));
            Assert.False(el.LerUsuario671(out _, out _, out _, out _, out _, out _, out _, out _));

            Assert.True(el.LerDadosUsuario671(98765432100, out nome, out int cod, out _, out _, out _, out _));
            Assert.Equal(("Caio", 4), (nome, cod));
            Assert.True(el.iDClass_LerDadosUsuario671(12345678909, out nome, out _, out _, out _, out string barras, out _, out _, out _));
            Assert.Equal(("Beatriz", "B"), (nome, barras));
            Assert.True(el.RemoverUsuario671(12345678909, out bool removeu) && removeu);
            Assert.False(el.iDClass_LerDadosUsuario671(12345678909, out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void DigitaisDoUsuario()
        {
            var t1 = IdxTests.Template(1, 400);
            Assert.True(el.GravarUsuario(111, "Admin", 1, "", "", 0, 1, out bool gravou));
            // 100 zero bytes after a 400-byte template are stored, but LerTemplate returns exactly
            // t1, so the length in the template's header bounds what is kept.
            Assert.True(el.GravarTemplateUsuario(111, t1.Concat(new byte[100]).ToArray(), out gravou) && gravou);
            Assert.True(el.GravarTemplateUsuarioStr(111, Convert.ToBase64String(IdxTests.Template(2, 500)), out gravou) && gravou);
            // A 12-byte array is rejected as a template, and so is a template for user 222, which
            // does not exist.
            Assert.False(el.GravarTemplateUsuario(111, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, out gravou));
            Assert.False(el.GravarTemplateUsuario(222, t1, out gravou));

            Assert.True(el.CarregarTemplatesUsuario(111, out int n));
            Assert.Equal(2, n);
            Assert.True(el.LerTemplate(out byte[] l1));
            Assert.Equal(t1, l1);
            Assert.True(el.LerTemplateStr(out string l2));
            Assert.Equal(IdxTests.Template(2, 500), Convert.FromBase64String(l2));
            Assert.False(el.LerTemplate(out _));

            Assert.True(el.ApagarTemplatesUsuario(111, out bool apagou) && apagou);
            // After ApagarTemplatesUsuario the _vb6 load still succeeds, with a count of 0.
            Assert.True(el.CarregarTemplatesUsuario_vb6("111", out n));
            Assert.Equal(0, n);
            // ApagarAdmins drops user 111's privilege from 1 to 0 without removing the user.
            Assert.True(el.ApagarAdmins(out bool ok) && ok);
            Assert.True(el.LerDadosUsuario(111, out _, out _, out _, out _, out _, out int priv));
            Assert.Equal(0, priv);
        }

        [Fact]
        public void ExtraiEJuntaDigitais()
        {
            // Templates are extracted from 40x30 generated images; differently seeded images give
            // different templates.
            Assert.True(el.ExtractTemplate(EvmeLin.GetBytes(IdxTests.Dedo(1)), 40, 30, out byte[] t1));
            Assert.True(EvmeLin.TemplateIsValid(t1, 1));
            Assert.True(el.ExtractTemplate(EvmeLin.GetBytes(IdxTests.Dedo(2)), 40, 30, out byte[] t2));
            Assert.NotEqual(t1, t2);
            Assert.True(el.JoinTemplates(t1, t2, t1, out byte[] junto));
            Assert.True(EvmeLin.TemplateIsValid(junto, 3));
            // A 20-byte third template makes JoinTemplates fail on iDClass.
            Assert.False(el.JoinTemplates(t1, t2, new byte[20], out junto));
        }

        [Fact]
        public void LeOAfd()
        {
            Assert.True(el.GravarEmpregador("12345678000190", 1, "0", "Empresa", "Rua", out _));
            Assert.True(el.GravarUsuario(12345678901, "Zé", 1, "", "", 0, 0, out _));
            // The employer record, the user record and 998 marks fill the log up to the 1000
            // records the comment below relies on.
            for (int i = 0; i < 998; i++)
                rep.Marcar(12345678901);
            // Exactly 1000 records: the next batch is empty and ends the read.
            Assert.True(el.BuscarAFD(1));
            int lidas = 0;
            while (el.LerAFD(out _))
                lidas++;
            Assert.Equal(1000, lidas);
            for (int i = 0; i < 1102; i++)
                rep.Marcar(12345678901);

            Assert.True(el.BuscarAFD(1));
            var linhas = new List<string>();
            while (el.LerAFD(out string l))
                linhas.Add(l);
            // After 1102 more marks, reading from NSR 1 must return exactly every line of the
            // Rep's AFD, in order.
            Assert.Equal(rep.Afd, linhas);

            string completo = el.ObterCompletoAFD();
            var partes = completo.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Splitting with None on "\r\n" gives 2103 pieces; the first is the header with the
            // employer's CNPJ and the last equals the Rep's last line without its line break.
            Assert.Equal(2103, partes.Length);
            Assert.StartsWith("0000000001112345678000190", partes[0]);
            Assert.Equal(rep.Afd.Last().TrimEnd(), partes.Last());

            // Moving the Rep's clock three days ahead dates the new mark after the start date
            // given next.
            rep.Deslocamento = TimeSpan.FromDays(3);
            rep.Marcar(99);
            // With a null NSR and a start date two days ahead, the read yields the header line and
            // then only the shifted mark.
            Assert.True(el.iDClass_BuscarAFD(null, DateTime.Now.AddDays(2)));
            Assert.True(el.LerAFD(out string cab));
            Assert.StartsWith("0000000001", cab);
            Assert.True(el.LerAFD(out string marca));
            Assert.Equal(rep.Afd.Last(), marca);
            Assert.False(el.LerAFD(out _));
            // Starting from NSR 2000, the first line read begins with that NSR.
            Assert.True(el.iDClass_BuscarAFD(2000, null, 5));
            Assert.True(el.LerAFD(out marca));
            Assert.StartsWith("000002000", marca);

            // The Rep's AFD lines end in "\r\n"; parsed as ISO-8859-1 bytes, the lines come back
            // without those two characters, and the leading empty line is not returned.
            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes("\r\n" + string.Concat(rep.Afd.Take(3)));
            var r = RestJSON.JsonFrom<AFDResultLines>(bytes);
            Assert.True(r.isOK);
            Assert.Equal(rep.Afd.Take(3).Select(l => l.Substring(0, l.Length - 2)), r.Linhas);
            // An empty JSON object gives code 200, while a body with code 400 and an error is not
            // OK.
            Assert.Equal(200, RestJSON.JsonFrom<StatusResult>(Encoding.UTF8.GetBytes("{}")).Codigo);
            Assert.False(RestJSON.JsonFrom<StatusResult>(Encoding.UTF8.GetBytes("{\"code\":400,\"error\":\"x\"}")).isOK);
        }

        [Fact]
        public void ConfiguracoesDoRelogio()
        {
            // Changing the web password makes admin/admin fail and admin/nova succeed.
            Assert.True(el.iDClass_WebSenha("nova"));
            Conectar("admin", EvmeLin.ErrosRep.ErroAutenticacao);
            var outro = Conectar("nova");
            // After the login is renamed to gerente, a client using gerente with the new password
            // connects.
            Assert.True(outro.iDClass_WebUsuario("gerente"));
            var e = new EvmeLin { iDClassLogin = "gerente", iDClassPassword = "nova" };
            e.iDClass_ConfigurePort(rep.IdClassPort);
            Assert.Equal(EvmeLin.ErrosRep.OK, e.Conectar("127.0.0.1", rep.IdClassPort));

            // Setting the roll to 500 is read back as the remaining value in LerInfo_v2.
            Assert.True(el.iDClass_DefinirBobina(500));
            Assert.True(el.LerInfo_v2(out _, out _, out uint restante, out _, out _, out _, out _, out _, out _, out _));
            Assert.Equal(500u, restante);
            Assert.True(el.iDClassFacial_GravarConfiguracaoCamera(3, 40, 20));
            Assert.True(el.iDClassFacial_LerConfiguracaoCamera(out int dist, out int leds, out int ativ, out string calib));
            Assert.Equal((3, 40, 20, "calibrated"), (dist, leds, ativ, calib));
            // The 10000-face limit needs the current web password; the wrong one is refused, and
            // the right one raises maximo from 3000 to 10000.
            Assert.False(el.iDClassFacial_ConfigurarLimite10000Faces("errada"));
            Assert.True(el.iDClassFacial_ConfigurarLimite10000Faces("nova"));
            Assert.True(el.iDClassFacial_LerInfoFacial(out _, out _, out _, out string maximo));
            Assert.Equal("10000", maximo);
        }

        [Fact]
        public void Faces()
        {
            Assert.True(el.GravarUsuario671(12345678909, "Bia", 1, "", "", 0, 0, out _));
            // Remote enrollment works only for an existing CPF; cancelling clears the remote flag,
            // and an unknown CPF 555 is refused.
            Assert.True(el.iDClassFacial_IniciarCadastroRemoto(12345678909));
            Assert.True(el.iDClassFacial_ObterStatusCadastroRemoto(out bool? cadastrando, out bool? remoto));
            Assert.Equal((true, true), (cadastrando.Value, remoto.Value));
            Assert.True(el.iDClassFacial_CancelarCadastroRemoto());
            Assert.True(el.iDClassFacial_ObterStatusCadastroRemoto(out cadastrando, out remoto));
            Assert.False(remoto.Value);
            Assert.False(el.iDClassFacial_IniciarCadastroRemoto(555));

            Assert.True(el.iDClassFacial_CadastrarImagem(12345678909, Png, 1234, out string erro));
            // The stored image is returned byte for byte and the user is flagged as having a face.
            Assert.True(el.iDClassFacial_ResgatarImagem(12345678909, out byte[] img, out bool? possui));
            Assert.Equal(Png, img);
            Assert.True(possui.Value);
            // 20 zero bytes are not a recognised image, so the call fails with an error message
            // starting "Erro ao cadastrar imagem".
            Assert.False(el.iDClassFacial_CadastrarImagemB64(12345678909, Convert.ToBase64String(new byte[20]), 1, out erro));
            Assert.StartsWith("Erro ao cadastrar imagem", erro);
            Assert.True(el.iDClassFacial_RemoverImagem(12345678909));
            // After removal, retrieving the image fails and possui reads false.
            Assert.False(el.iDClassFacial_ResgatarImagemB64(12345678909, out _, out possui));
            Assert.False(possui.Value);

            Assert.True(el.iDClassFacial_GravarUsuario(98765432100, "Caio", 5, "", 42, 0, 0, Convert.ToBase64String(Png), 777, true, out erro, out bool gravouU, out bool gravouF));
            Assert.Equal((null, true, true), (erro, gravouU, gravouF));
            // With an unreadable image, the user is still written (gravouU true) while the face is
            // not, and the method returns false with the error text.
            Assert.False(el.iDClassFacial_GravarUsuario(98765432100, "Caio", 5, "", 42, 0, 0, "AAAA", 1, true, out erro, out gravouU, out gravouF));
            Assert.Equal(("Erro ao cadastrar imagem: formato não reconhecido", true, false), (erro, gravouU, gravouF));

            // Users come back in insertion order: Bia without a face, then Caio with matricula 42
            // and a face.
            Assert.True(el.iDClassFacial_CarregarUsuarios(out int n));
            Assert.Equal(2, n);
            Assert.True(el.iDClassFacial_LerUsuario(out long cpf, out string nome, out _, out _, out _, out _, out _, out bool face));
            Assert.Equal((12345678909L, "Bia", false), (cpf, nome, face));
            Assert.True(el.iDClassFacial_LerUsuario(out cpf, out nome, out long matr, out _, out _, out _, out _, out face));
            Assert.Equal((98765432100L, 42L, true), (cpf, matr, face));
            var novo = Conectar();
            // A separate connection reads Caio's details, including the 777 passed as the face
            // timestamp.
            Assert.True(novo.iDClassFacial_LerDadosUsuario(98765432100, out nome, out matr, out int cod, out _, out _, out _, out face, out uint ts));
            Assert.Equal(("Caio", 42L, 5, true, 777u), (nome, matr, cod, face, ts));
        }
    }
}
