// A plain stand-in for the time clock (REP), not a rebuild of any real clock. It answers the
// library's requests in the form the library reads and keeps what it is told in memory, so every
// answer comes from earlier input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RepDevice
{
    public class Usuario
    {
        public ulong Pis, Cpf;
        public string Nome = "", Senha = "", Barras = "";
        public uint Codigo;
        public long Rfid, Matricula;
        public byte Privilegio;
        public List<byte[]> Templates = new List<byte[]>();
        public byte[] Foto;
        public uint FotoTimestamp;
    }

    public partial class Rep
    {
        public static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

        // Identity (configuration).
        public string Serial = "00014003711234567";
        public uint RepVer = 257;
        public int VersaoFW = 0x205, VersaoMRP = 0x310;
        public uint Passcode = 0;
        public string Login = "admin", Senha = "admin";
        public bool Facial = false;

        // Test-only switches.
        public volatile bool Ocupado;
        public DateTime Ligado = DateTime.Now;

        // State shared by both protocols.
        public readonly object Trava = new object();
        public TimeSpan Deslocamento;
        public string FusoHorario = "-0300";
        public DateTime? HVeraoInicio, HVeraoFim;
        public string Ip = "127.0.0.10", Mascara = "255.0.0.0", Gateway = "127.0.0.1";
        public int Porta = 1818;
        public bool Dhcp;
        public int TipoDoc = 1;
        public ulong Documento, Cei, CpfResponsavel;
        public string RazaoSocial = "", Endereco = "";
        public readonly List<Usuario> Usuarios = new List<Usuario>();
        public uint TamanhoBobina = 3000, PapelRestante = 3000, PapelAcumulado, Cortes;
        public readonly List<string> Afd = new List<string>();
        public int DistanciaIdentificacao = 1, BrilhoLeds = 50, BrilhoAtivacao = 30, LimiteFaces = 3000;
        public bool Cadastrando, CadastrandoRemoto;

        public DateTime Agora { get { return DateTime.Now + Deslocamento; } }

        public int IdxPort { get; private set; }
        public int IdClassPort { get; private set; }

        readonly List<Action> fechar = new List<Action>();
        volatile bool parado;

        /// <summary>Starts on 127.0.0.1 (port 0 picks a free one); discovery binds UDP 1895.</summary>
        public void Iniciar(int idxPort = 0, int idclassPort = 0, bool descoberta = false)
        {
            var idx = new TcpListener(IPAddress.Loopback, idxPort);
            idx.Start();
            IdxPort = ((IPEndPoint)idx.LocalEndpoint).Port;
            fechar.Add(idx.Stop);
            Rodar(() => Aceitar(idx, AtenderIdx));
            IniciarIdClass(idclassPort);
            if (descoberta)
                IniciarDescoberta();
        }

        public void Parar()
        {
            parado = true;
            foreach (var f in fechar)
                try { f(); } catch { }
        }

        static void Rodar(ThreadStart t)
        {
            new Thread(t) { IsBackground = true }.Start();
        }

        void Aceitar(TcpListener l, Action<TcpClient> atender)
        {
            while (!parado)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { return; }
                Rodar(() => { try { using (c) atender(c); } catch { } });
            }
        }

        /// <summary>Test-only: a punch for a PIS, an AFD type 3 record.</summary>
        public void Marcar(ulong pis)
        {
            lock (Trava)
            {
                Registrar('3', pis.ToString("D12"));
                Cortes++;
                PapelAcumulado++;
                if (PapelRestante > 0) PapelRestante--;
            }
        }

        // Call with Trava held.
        void Registrar(char tipo, string campos)
        {
            Afd.Add((Afd.Count + 1).ToString("D9") + tipo + Agora.ToString("ddMMyyyyHHmm") + campos + "\r\n");
        }

        void RegistrarEmpregador()
        {
            Registrar('2', TipoDoc.ToString() + Documento.ToString("D14") + Cei.ToString("D12")
                + Campo(RazaoSocial, 150) + Campo(Endereco, 100));
        }

        void RegistrarHora(DateTime nova)
        {
            var antes = Agora;
            Deslocamento = nova - DateTime.Now;
            Registrar('4', antes.ToString("ddMMyyyyHHmm") + nova.ToString("ddMMyyyyHHmm"));
        }

        void RegistrarUsuario(char operacao, Usuario u)
        {
            Registrar('5', operacao + (u.Pis != 0 ? u.Pis : u.Cpf).ToString("D12") + Campo(u.Nome, 52));
        }

        static string Campo(string s, int n)
        {
            s = s ?? "";
            return s.Length > n ? s.Substring(0, n) : s.PadRight(n);
        }

        /// <summary>The type 1 header line of the AFD.</summary>
        string Cabecalho()
        {
            string primeiro = Afd.Count > 0 ? Afd[0].Substring(10, 8) : Agora.ToString("ddMMyyyy");
            string ultimo = Afd.Count > 0 ? Afd[Afd.Count - 1].Substring(10, 8) : Agora.ToString("ddMMyyyy");
            return "0000000001" + TipoDoc + Documento.ToString("D14") + Cei.ToString("D12") + Campo(RazaoSocial, 150)
                + Serial.PadLeft(17, '0') + primeiro + ultimo + Agora.ToString("ddMMyyyyHHmm") + "\r\n";
        }

        Usuario PorPis(ulong pis) { return Usuarios.FirstOrDefault(u => u.Pis == pis); }
        Usuario PorCpf(ulong cpf) { return Usuarios.FirstOrDefault(u => u.Cpf == cpf); }

        // Templates: "ICRS2", one byte, the total size big-endian in bytes 6..9, then content.
        public static bool EhTemplate(byte[] t)
        {
            return t != null && t.Length > 10 && Cp1252.GetString(t, 0, 5) == "ICRS2" && Tamanho(t) > 10 && Tamanho(t) <= t.Length;
        }

        static int Tamanho(byte[] t)
        {
            return (t[6] << 24) | (t[7] << 16) | (t[8] << 8) | t[9];
        }

        /// <summary>A template cut to the size its header states.</summary>
        public static byte[] Aparar(byte[] t)
        {
            return t.Take(Tamanho(t)).ToArray();
        }

        static byte[] NovoTemplate(byte tipo, byte[] conteudo)
        {
            var t = new byte[10 + conteudo.Length];
            Cp1252.GetBytes("ICRS2").CopyTo(t, 0);
            t[5] = tipo;
            PutU32(t, 6, (uint)t.Length);
            conteudo.CopyTo(t, 10);
            return t;
        }

        /// <summary>A template computed from an image, or null when every byte is the same.</summary>
        public static byte[] Extrair(byte[] imagem)
        {
            if (imagem.Length == 0 || imagem.All(b => b == imagem[0]))
                return null;
            var c = new byte[190];
            for (int i = 0; i < imagem.Length; i++)
                c[i % c.Length] = (byte)(c[i % c.Length] * 31 + imagem[i]);
            return NovoTemplate(1, c);
        }

        /// <summary>Joins three templates, or null when any of them is not one.</summary>
        public static byte[] Juntar(byte[][] ts)
        {
            if (!ts.All(EhTemplate))
                return null;
            int n = Math.Min(ts.Max(t => Tamanho(t)) - 10, 1290);
            var c = new byte[n];
            foreach (var t in ts)
                for (int i = 10; i < Tamanho(t) && i - 10 < n; i++)
                    c[i - 10] ^= t[i];
            return NovoTemplate(3, c);
        }

        static uint GetU32(byte[] b, int o) { return (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]); }
        static ushort GetU16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }
        static void PutU32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void PutU16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        static ulong GetU64(byte[] b, int o) { return ((ulong)GetU32(b, o) << 32) | GetU32(b, o + 4); }
        static void PutU64(byte[] b, int o, ulong v) { PutU32(b, o, (uint)(v >> 32)); PutU32(b, o + 4, (uint)v); }

        static string GetTexto(byte[] b, int o, int n)
        {
            int fim = Array.IndexOf(b, (byte)0, o, n);
            return Cp1252.GetString(b, o, (fim < 0 ? o + n : fim) - o);
        }

        static void PutTexto(byte[] b, int o, int n, string s)
        {
            var t = Cp1252.GetBytes(s ?? "");
            Array.Copy(t, 0, b, o, Math.Min(n, t.Length));
        }
    }
}
