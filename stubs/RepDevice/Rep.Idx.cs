// A plain stand-in for the time clock (REP): the iDX binary protocol over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace RepDevice
{
    public partial class Rep
    {
        const int Ok = 0x1000, Erro = 0x2000, Ocioso = 0x4000;
        const int TamSetor = 509, TamUsuario = 92, TamTemplate = 4087;

        void AtenderIdx(TcpClient c)
        {
            var s = c.GetStream();
            byte[] extracao = null;
            int recebidos = 0;
            while (true)
            {
                var h = Ler(s, 4);
                if (h == null) return;
                int cmd = GetU16(h, 0);
                var d = Ler(s, GetU16(h, 2));
                if (d == null || cmd == 0x0101) return;
                if (Ocupado)
                {
                    if (cmd != 0x0361) Enviar(s, cmd | Ocioso, null);
                    continue;
                }
                if (cmd == 0x0361)
                {
                    if (extracao == null) continue;
                    int n = Math.Min(d.Length, extracao.Length - recebidos);
                    Array.Copy(d, 0, extracao, recebidos, n);
                    recebidos += n;
                    if (recebidos < extracao.Length) continue;
                    var t = Extrair(extracao);
                    extracao = null;
                    if (t != null)
                        Enviar(s, cmd | Ok, t);
                    else
                    {
                        var r = new byte[8];
                        PutU32(r, 0, unchecked((uint)-1));
                        PutU32(r, 4, 0);
                        Enviar(s, cmd | Erro, r);
                    }
                    continue;
                }
                if (cmd == 0x0360)
                {
                    extracao = new byte[GetU16(d, 0) * GetU16(d, 2)];
                    recebidos = 0;
                    Enviar(s, cmd | Ok, null);
                    continue;
                }
                List<byte[]> respostas;
                int flag;
                lock (Trava)
                    flag = ComandoIdx(cmd, d, out respostas);
                foreach (var r in respostas)
                    Enviar(s, cmd | flag, r);
            }
        }

        static byte[] Ler(Stream s, int n)
        {
            var b = new byte[n];
            for (int o = 0; o < n;)
            {
                int r = s.Read(b, o, n - o);
                if (r <= 0) return null;
                o += r;
            }
            return b;
        }

        static void Enviar(Stream s, int cmd, byte[] d)
        {
            d = d ?? new byte[0];
            var p = new byte[4 + d.Length];
            PutU16(p, 0, cmd);
            PutU16(p, 2, d.Length);
            d.CopyTo(p, 4);
            s.Write(p, 0, p.Length);
        }

        /// <summary>Handles one request with Trava held; the replies carry the flag returned.</summary>
        int ComandoIdx(int cmd, byte[] d, out List<byte[]> r)
        {
            r = new List<byte[]> { null };
            Usuario u;
            switch (cmd)
            {
                case 0x0100:
                    if (d.Length != 12 || GetU32(d, 0) != 0xF10DA15E || GetU32(d, 8) != Passcode)
                        return Erro;
                    r[0] = new byte[4];
                    PutU32(r[0], 0, RepVer);
                    return Ok;
                case 0x0200:
                    r[0] = new byte[44];
                    PutU32(r[0], 0, PapelAcumulado);
                    PutU32(r[0], 4, PapelRestante);
                    PutU32(r[0], 8, TamanhoBobina);
                    PutU32(r[0], 12, Cortes);
                    PutU32(r[0], 16, (uint)(DateTime.Now - Ligado).TotalSeconds);
                    PutU32(r[0], 20, (uint)Afd.Count);
                    PutTexto(r[0], 24, 18, Serial);
                    return Ok;
                case 0x0210:
                    r[0] = new byte[14];
                    PutU16(r[0], 0, Porta);
                    IPAddressBytes(Ip).CopyTo(r[0], 2);
                    IPAddressBytes(Gateway).CopyTo(r[0], 6);
                    IPAddressBytes(Mascara).CopyTo(r[0], 10);
                    return Ok;
                case 0x0211:
                    Porta = GetU16(d, 0);
                    Ip = string.Join(".", d.Skip(2).Take(4));
                    Gateway = string.Join(".", d.Skip(6).Take(4));
                    Mascara = string.Join(".", d.Skip(10).Take(4));
                    return Ok;
                case 0x0220:
                    r[0] = new byte[6];
                    PutDia(r[0], 0, HVeraoInicio);
                    PutDia(r[0], 3, HVeraoFim);
                    return Ok;
                case 0x0221:
                    HVeraoInicio = GetDia(d, 0);
                    HVeraoFim = GetDia(d, 3);
                    return Ok;
                case 0x0230:
                    r[0] = new byte[272];
                    PutU64(r[0], 0, Documento);
                    PutU64(r[0], 8, Cei);
                    PutTexto(r[0], 16, 151, RazaoSocial);
                    PutTexto(r[0], 167, 101, Endereco);
                    r[0][268] = (byte)TipoDoc;
                    return Ok;
                case 0x0231:
                    Documento = GetU64(d, 0);
                    Cei = GetU64(d, 8);
                    RazaoSocial = GetTexto(d, 16, 151);
                    Endereco = GetTexto(d, 167, 101);
                    TipoDoc = d[268];
                    RegistrarEmpregador();
                    return Ok;
                case 0x0240:
                    var agora = Agora;
                    r[0] = new byte[] { (byte)agora.Second, (byte)agora.Minute, (byte)agora.Hour, (byte)agora.Day, (byte)agora.Month, (byte)(agora.Year - 2000) };
                    return Ok;
                case 0x0241:
                    RegistrarHora(new DateTime(2000 + d[5], d[4], d[3], d[2], d[1], d[0]));
                    return Ok;
                case 0x0300:
                case 0x0301:
                    r = new List<byte[]>();
                    for (int i = 0; i < Usuarios.Count; i += 100)
                        r.Add(Usuarios.Skip(i).Take(100).SelectMany(x => UsuarioIdx(x, cmd == 0x0301)).ToArray());
                    if (Usuarios.Count % 100 == 0)
                        r.Add(null);
                    return Ok;
                case 0x0310:
                    u = PorPis(GetU64(d, 0));
                    if (u == null) return Erro;
                    r[0] = UsuarioIdx(u, false);
                    return Ok;
                case 0x0320:
                    u = PorPis(GetU64(d, 0));
                    bool novo = u == null;
                    if (novo) Usuarios.Add(u = new Usuario { Pis = GetU64(d, 0) });
                    u.Rfid = GetU32(d, 8);
                    u.Codigo = GetU32(d, 12);
                    u.Senha = GetTexto(d, 16, 6);
                    u.Nome = GetTexto(d, 22, 52);
                    u.Barras = GetTexto(d, 74, 16);
                    u.Privilegio = d[91];
                    RegistrarUsuario(novo ? 'I' : 'A', u);
                    return Ok;
                case 0x0340:
                    u = PorPis(GetU64(d, 0));
                    if (u == null) return Erro;
                    Usuarios.Remove(u);
                    RegistrarUsuario('E', u);
                    return Ok;
                case 0x0380:
                    Usuarios.ForEach(x => x.Privilegio = 0);
                    return Ok;
                case 0x0330:
                    u = PorPis(GetU64(d, 0));
                    var t = d.Skip(8).Take(TamTemplate).ToArray();
                    if (u == null || !EhTemplate(t) || u.Templates.Count >= 10) return Erro;
                    u.Templates.Add(Aparar(t));
                    return Ok;
                case 0x0331:
                    u = PorPis(GetU64(d, 0));
                    r = new List<byte[]>();
                    foreach (var x in u != null ? u.Templates : new List<byte[]>())
                    {
                        var p = new byte[4096];
                        PutU64(p, 0, u.Pis);
                        Array.Copy(x, 0, p, 8, Math.Min(x.Length, TamTemplate));
                        r.Add(p);
                    }
                    r.Add(null);
                    return Ok;
                case 0x0332:
                    u = PorPis(GetU64(d, 0));
                    if (u == null) return Erro;
                    u.Templates.Clear();
                    return Ok;
                case 0x0351:
                    int nsr = (int)GetU32(d, 0);
                    if (nsr < 1 || nsr > Afd.Count) return Erro;
                    int inicio = Cp1252.GetByteCount(string.Concat(Afd.Take(nsr - 1)));
                    r[0] = new byte[12];
                    PutU32(r[0], 0, (uint)((AfdBytes().Length - 1) / TamSetor));
                    PutU32(r[0], 4, (uint)(inicio / TamSetor));
                    PutU16(r[0], 8, inicio % TamSetor);
                    PutU16(r[0], 10, TamSetor);
                    return Ok;
                case 0x0352:
                    var afd = AfdBytes();
                    int setores = (afd.Length + TamSetor - 1) / TamSetor;
                    int ini = (int)GetU32(d, 0), n = Math.Max(0, Math.Min(Math.Min(d[4], (byte)127), setores - ini));
                    if (n == 0 || d[5] != 0) return Erro;
                    r[0] = new byte[n * TamSetor];
                    Array.Copy(afd, ini * TamSetor, r[0], 0, Math.Min(r[0].Length, afd.Length - ini * TamSetor));
                    return Ok;
                case 0x0362:
                    var junto = Juntar(new[] { d.Take(1300).ToArray(), d.Skip(1300).Take(1300).ToArray(), d.Skip(2600).Take(1300).ToArray() });
                    if (junto == null) return Erro;
                    r[0] = junto;
                    return Ok;
            }
            return Erro;
        }

        byte[] AfdBytes()
        {
            return Cp1252.GetBytes(string.Concat(Afd));
        }

        static byte[] UsuarioIdx(Usuario u, bool comDigitais)
        {
            var b = new byte[TamUsuario];
            PutU64(b, 0, u.Pis);
            PutU32(b, 8, (uint)u.Rfid);
            PutU32(b, 12, u.Codigo);
            PutTexto(b, 16, 6, u.Senha);
            PutTexto(b, 22, 52, u.Nome);
            PutTexto(b, 74, 16, u.Barras);
            b[90] = (byte)(comDigitais ? u.Templates.Count : 0);
            b[91] = u.Privilegio;
            return b;
        }

        static byte[] IPAddressBytes(string ip)
        {
            return ip.Split('.').Select(byte.Parse).ToArray();
        }

        static void PutDia(byte[] b, int o, DateTime? dia)
        {
            if (dia == null) return;
            b[o] = (byte)dia.Value.Day;
            b[o + 1] = (byte)dia.Value.Month;
            b[o + 2] = (byte)(dia.Value.Year - 2000);
        }

        static DateTime? GetDia(byte[] b, int o)
        {
            if (b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 0) return null;
            return new DateTime(2000 + b[o + 2], b[o + 1], b[o]);
        }
    }
}
