// A plain stand-in for the time clock (REP): the iDClass JSON protocol over HTTPS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace RepDevice
{
    public partial class Rep
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly HashSet<string> sessoes = new HashSet<string>();
        X509Certificate2 certificado;

        class Falha : Exception
        {
            public readonly int Status;
            public Falha(int status, string texto) : base(texto) { Status = status; }
        }

        void IniciarIdClass(int porta)
        {
            using (var s = typeof(Rep).Assembly.GetManifestResourceStream("rep.pfx"))
            {
                var b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                certificado = new X509Certificate2(b, "rep");
            }
            // Listens only on the loopback address, so only programs on the same machine can reach
            // it, unlike a real time clock, which answers on its network address.
            var l = new TcpListener(IPAddress.Loopback, porta);
            l.Start();
            IdClassPort = ((IPEndPoint)l.LocalEndpoint).Port;
            fechar.Add(l.Stop);
            Rodar(() => Aceitar(l, AtenderIdClass));
        }

        void AtenderIdClass(TcpClient c)
        {
            using (var ssl = new SslStream(c.GetStream()))
            {
                ssl.AuthenticateAsServer(certificado, false, SslProtocols.Tls12, false);
                var linhas = new List<string>();
                for (string l; (l = LerLinha(ssl)) != "";)
                    linhas.Add(l);
                var tamanho = linhas.Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(h => int.Parse(h.Substring(15).Trim())).FirstOrDefault();
                var corpo = Ler(ssl, tamanho) ?? new byte[0];
                var alvo = linhas[0].Split(' ')[1];
                int q = alvo.IndexOf('?');
                var nome = (q < 0 ? alvo : alvo.Substring(0, q)).Trim('/').Replace(".fcgi", "");
                var consulta = (q < 0 ? "" : alvo.Substring(q + 1)).Split('&').Where(x => x.Contains('='))
                    .ToDictionary(x => x.Split('=')[0], x => Uri.UnescapeDataString(x.Split('=')[1]));

                int status = 200;
                string tipo = "application/json";
                byte[] resposta;
                try
                {
                    object r;
                    lock (Trava)
                        r = ComandoIdClass(nome, consulta, corpo);
                    if (r is string)
                    {
                        tipo = "text/plain; charset=ISO-8859-1";
                        resposta = Latin1.GetBytes((string)r);
                    }
                    else
                        resposta = Encoding.UTF8.GetBytes(Json.Serialize(r ?? new Dictionary<string, object>()));
                }
                catch (Falha f)
                {
                    status = f.Status;
                    resposta = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "code", f.Status }, { "error", f.Message } }));
                }
                var cab = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : status == 401 ? " Unauthorized" : " Bad Request")
                    + "\r\nContent-Type: " + tipo + "\r\nContent-Length: " + resposta.Length + "\r\nConnection: close\r\n\r\n");
                ssl.Write(cab.Concat(resposta).ToArray());
                ssl.Flush();
            }
        }

        static string LerLinha(Stream s)
        {
            var b = new List<byte>();
            for (int c; (c = s.ReadByte()) >= 0 && c != '\n';)
                if (c != '\r') b.Add((byte)c);
            return Encoding.ASCII.GetString(b.ToArray());
        }

        static ulong U64(object o) { return Convert.ToUInt64(o); }
        static int I32(object o) { return Convert.ToInt32(o); }

        static bool Tem(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null; }

        /// <summary>Handles one request with Trava held: a dictionary for JSON, a string for plain text.</summary>
        object ComandoIdClass(string nome, Dictionary<string, string> consulta, byte[] corpo)
        {
            if (nome == "template_extract")
            {
                if (!consulta.ContainsKey("session") || !sessoes.Contains(consulta["session"])) throw new Falha(401, "Sessão inválida");
                var t = Extrair(corpo.Take(int.Parse(consulta["width"]) * int.Parse(consulta["height"])).ToArray());
                if (t == null) throw new Falha(400, "Não foi possível extrair o template");
                // Quality is always 80 here, unlike a real fingerprint reader, whose quality score
                // depends on the image.
                return new Dictionary<string, object> { { "quality", 80 }, { "template", Convert.ToBase64String(t) } };
            }
            var d = corpo.Length == 0 ? new Dictionary<string, object>() : (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(corpo));
            bool m671 = consulta.ContainsKey("mode") && consulta["mode"] == "671";
            var r = new Dictionary<string, object>();
            if (nome == "login")
            {
                if ((string)d["login"] != Login || (string)d["password"] != Senha) throw new Falha(400, "Login ou senha inválidos");
                var s = Guid.NewGuid().ToString("N");
                sessoes.Add(s);
                r["session"] = s;
                return r;
            }
            if (!Tem(d, "session") || !sessoes.Contains((string)d["session"])) throw new Falha(401, "Sessão inválida");
            switch (nome)
            {
                case "logout":
                    sessoes.Remove((string)d["session"]);
                    break;
                case "get_about":
                    // The MAC is a fixed value here, whereas a real clock reports its own hardware
                    // address.
                    r["nSerie"] = Serial; r["mac"] = "00:00:00:00:00:01"; r["versionFW"] = VersaoFW; r["versionMRP"] = VersaoMRP; r["isFacial"] = Facial;
                    break;
                case "get_about_facial":
                    // calibration_state is always "calibrated" here, whatever the camera settings,
                    // whereas a real facial module reports its actual state.
                    r["serial_number"] = Serial; r["fw_version"] = VersaoFW.ToString("X");
                    r["number_of_faces"] = Usuarios.Count(u => u.Foto != null).ToString(); r["max_number_of_faces"] = LimiteFaces.ToString();
                    break;
                case "get_system_information":
                    r["uptime"] = (int)(DateTime.Now - Ligado).TotalMinutes; r["user_count"] = Usuarios.Count;
                    r["template_count"] = Usuarios.Sum(u => u.Templates.Count); r["ticks"] = Environment.TickCount & int.MaxValue;
                    r["cuts"] = Cortes; r["coil_paper"] = PapelRestante; r["total_paper"] = PapelAcumulado;
                    r["paper_ok"] = PapelRestante > 0; r["low_paper"] = PapelRestante < 100 ? "1" : "0";
                    r["memory"] = 0; r["used_mrp"] = Afd.Count * 100 / 1000000; r["last_nsr"] = Afd.Count;
                    break;
                case "get_system_date_time":
                    var agora = Agora;
                    r["year"] = agora.Year; r["month"] = agora.Month; r["day"] = agora.Day;
                    r["hour"] = agora.Hour; r["minute"] = agora.Minute; r["second"] = agora.Second; r["timezone"] = FusoHorario;
                    break;
                case "set_system_date_time":
                    RegistrarHora(new DateTime(I32(d["year"]), I32(d["month"]), I32(d["day"]), I32(d["hour"]), I32(d["minute"]), I32(d["second"])));
                    if (Tem(d, "timezone")) FusoHorario = (string)d["timezone"];
                    break;
                case "get_system_daylight_saving_time":
                    r["start_date_time"] = DiaJson(HVeraoInicio); r["end_date_time"] = DiaJson(HVeraoFim);
                    break;
                case "set_system_daylight_saving_time":
                    HVeraoInicio = DiaDeJson(d["start_date_time"]); HVeraoFim = DiaDeJson(d["end_date_time"]);
                    break;
                case "get_system_network":
                    r["ip"] = Ip; r["netmask"] = Mascara; r["gateway"] = Gateway; r["port"] = Porta; r["use_dhcp"] = Dhcp;
                    break;
                case "set_system_network":
                    if (new[] { "ip", "netmask", "gateway" }.Any(k => Tem(d, k) && !IPAddress.TryParse((string)d[k], out _)))
                        throw new Falha(400, "Endereço inválido");
                    if (Tem(d, "ip")) Ip = (string)d["ip"];
                    if (Tem(d, "netmask")) Mascara = (string)d["netmask"];
                    if (Tem(d, "gateway")) Gateway = (string)d["gateway"];
                    if (Tem(d, "port")) Porta = I32(d["port"]);
                    if (Tem(d, "use_dhcp")) Dhcp = (bool)d["use_dhcp"];
                    break;
                case "load_company":
                    r["company"] = new Dictionary<string, object> { { "tipo_doc", TipoDoc }, { "cpf_cnpj", Documento }, { "cei", Cei },
                        { "cpf", CpfResponsavel }, { "name", RazaoSocial }, { "address", Endereco } };
                    break;
                case "edit_company":
                    var e = (Dictionary<string, object>)d["company"];
                    TipoDoc = I32(e["tipo_doc"]); Documento = U64(e["cpf_cnpj"]); Cei = U64(e["cei"]); CpfResponsavel = U64(e["cpf"]);
                    RazaoSocial = (string)e["name"]; Endereco = (string)e["address"];
                    RegistrarEmpregador();
                    break;
                case "load_users":
                    IEnumerable<Usuario> lista = Usuarios;
                    if (Tem(d, "users_pis")) lista = lista.Where(u => ((object[])d["users_pis"]).Select(U64).Contains(u.Pis));
                    if (Tem(d, "users_cpf")) lista = lista.Where(u => ((object[])d["users_cpf"]).Select(U64).Contains(u.Cpf));
                    r["total"] = lista.Count();
                    bool comTemplates = Tem(d, "templates") && (bool)d["templates"];
                    r["users"] = lista.Skip(Tem(d, "offset") ? I32(d["offset"]) : 0).Take(Tem(d, "limit") ? I32(d["limit"]) : 100)
                        .Select(u => UsuarioJson(u, comTemplates)).ToArray();
                    break;
                case "add_users":
                case "update_users":
                    var erros = new List<object>();
                    foreach (Dictionary<string, object> j in (object[])d["users"])
                    {
                        ulong id = U64(j[m671 ? "cpf" : "pis"]);
                        var u = m671 ? PorCpf(id) : PorPis(id);
                        if (nome == "update_users" && u == null) throw new Falha(400, "Usuário não encontrado");
                        if (nome == "add_users" && u != null) throw new Falha(400, "Usuário já cadastrado");
                        if (Tem(j, "templates") && !((object[])j["templates"]).All(t => t is string && EhTemplate(Base64(t))))
                            throw new Falha(400, "Template inválido");
                        if (u == null) Usuarios.Add(u = new Usuario());
                        GravarUsuarioJson(u, j, erros);
                        RegistrarUsuario(nome == "add_users" ? 'I' : 'A', u);
                    }
                    if (erros.Count > 0) r["errors"] = erros.ToArray();
                    break;
                case "remove_users":
                    foreach (var id in ((object[])d["users"]).Select(U64))
                    {
                        var u = m671 ? PorCpf(id) : PorPis(id);
                        if (u == null) throw new Falha(400, "Usuário não encontrado");
                        Usuarios.Remove(u);
                        RegistrarUsuario('E', u);
                    }
                    break;
                case "remove_admins":
                    Usuarios.ForEach(u => u.Privilegio = 0);
                    break;
                case "template_merge":
                    var junto = Juntar(((object[])d["templates"]).Select(t => Base64(t)).ToArray());
                    if (junto == null) throw new Falha(400, "Templates inválidos");
                    r["template"] = Convert.ToBase64String(junto);
                    break;
                case "get_afd":
                    return AfdTexto(d);
                case "change_login":
                    Login = (string)d["login"]; Senha = (string)d["password"];
                    break;
                case "set_coil_paper":
                    TamanhoBobina = PapelRestante = (uint)I32(d["coil_paper"]);
                    break;
                case "get_facial_module_config":
                    r["identification_distance"] = DistanciaIdentificacao; r["leds_brightness"] = BrilhoLeds;
                    r["led_activation_ambient_brightness"] = BrilhoAtivacao; r["calibration_state"] = "calibrated";
                    break;
                case "set_facial_module_config":
                    DistanciaIdentificacao = I32(d["identification_distance"]); BrilhoLeds = I32(d["leds_brightness"]);
                    BrilhoAtivacao = I32(d["led_activation_ambient_brightness"]);
                    break;
                case "set_facial_limit":
                    if ((string)d["password"] != Senha) throw new Falha(400, "Senha inválida");
                    LimiteFaces = I32(d["facial_limit"]);
                    break;
                case "remote_enroll":
                    if (PorCpf(U64(d["cpf"])) == null) throw new Falha(400, "Usuário não encontrado");
                    Cadastrando = CadastrandoRemoto = true;
                    break;
                case "cancel_remote_enroll":
                    Cadastrando = CadastrandoRemoto = false;
                    break;
                case "facial_enroller_state":
                    r["enrolling"] = Cadastrando; r["remote_enrolling"] = CadastrandoRemoto;
                    break;
                case "user_set_image":
                    var us = UsuarioDaFoto(consulta.ContainsKey("cpf") ? consulta["cpf"] : null);
                    string erro = GravarFoto(us, d["image"], consulta.ContainsKey("image_timestamp") ? uint.Parse(consulta["image_timestamp"]) : 0);
                    if (erro != null) throw new Falha(400, erro);
                    break;
                case "user_get_image":
                    var ug = UsuarioDaFoto(d["cpf"]);
                    if (ug.Foto == null) throw new Falha(400, "Usuário não tem foto cadastrada");
                    r["image"] = Convert.ToBase64String(ug.Foto);
                    break;
                case "user_destroy_image":
                    UsuarioDaFoto(d["cpf"]).Foto = null;
                    break;
                default:
                    throw new Falha(400, "Comando desconhecido: " + nome);
            }
            return r;
        }

        static byte[] Base64(object t)
        {
            try { return Convert.FromBase64String((string)t); }
            catch { return null; }
        }

        Usuario UsuarioDaFoto(object cpf)
        {
            var u = cpf == null ? null : PorCpf(U64(cpf));
            if (u == null) throw new Falha(400, "Usuário não encontrado");
            return u;
        }

        /// <summary>Keeps a photo, or returns why it is refused: only PNG or JPEG data is taken.</summary>
        static string GravarFoto(Usuario u, object b64, uint timestamp)
        {
            var foto = Base64(b64);
            if (foto == null || foto.Length < 8 || !(foto[0] == 0x89 && foto[1] == 'P' || foto[0] == 0xFF && foto[1] == 0xD8))
                return "Erro ao cadastrar imagem: formato não reconhecido";
            u.Foto = foto;
            u.FotoTimestamp = timestamp;
            return null;
        }

        void GravarUsuarioJson(Usuario u, Dictionary<string, object> j, List<object> erros)
        {
            if (Tem(j, "pis")) u.Pis = U64(j["pis"]);
            if (Tem(j, "cpf")) u.Cpf = U64(j["cpf"]);
            if (Tem(j, "name")) u.Nome = (string)j["name"];
            if (Tem(j, "password")) u.Senha = (string)j["password"];
            if (Tem(j, "bars")) u.Barras = (string)j["bars"];
            if (Tem(j, "code")) u.Codigo = (uint)U64(j["code"]);
            if (Tem(j, "rfid")) u.Rfid = Convert.ToInt64(j["rfid"]);
            if (Tem(j, "admin")) u.Privilegio = (byte)((bool)j["admin"] ? 1 : 0);
            if (Tem(j, "registration")) u.Matricula = Convert.ToInt64(j["registration"]);
            if (Tem(j, "remove_templates") && (bool)j["remove_templates"]) u.Templates.Clear();
            if (Tem(j, "templates")) u.Templates.AddRange(((object[])j["templates"]).Select(t => Aparar(Base64(t))));
            if (Tem(j, "image"))
            {
                string erro = GravarFoto(u, j["image"], Tem(j, "image_timestamp") ? (uint)U64(j["image_timestamp"]) : 0);
                if (erro != null) erros.Add(new Dictionary<string, object> { { "cpf", u.Cpf }, { "error", erro } });
            }
        }

        static Dictionary<string, object> UsuarioJson(Usuario u, bool comTemplates)
        {
            var j = new Dictionary<string, object> { { "name", u.Nome }, { "password", u.Senha }, { "bars", u.Barras }, { "code", u.Codigo },
                { "rfid", u.Rfid }, { "admin", u.Privilegio != 0 }, { "registration", u.Matricula },
                { "templates_count", u.Templates.Count }, { "has_face", u.Foto != null }, { "image_timestamp", u.FotoTimestamp } };
            if (u.Pis != 0) j["pis"] = u.Pis;
            if (u.Cpf != 0) j["cpf"] = u.Cpf;
            if (comTemplates) j["templates"] = u.Templates.Select(Convert.ToBase64String).ToArray();
            return j;
        }

        static Dictionary<string, object> DiaJson(DateTime? dia)
        {
            return new Dictionary<string, object> { { "year", dia?.Year ?? 0 }, { "month", dia?.Month ?? 0 }, { "day", dia?.Day ?? 0 } };
        }

        static DateTime? DiaDeJson(object o)
        {
            var d = (Dictionary<string, object>)o;
            if (I32(d["year"]) == 0 && I32(d["month"]) == 0 && I32(d["day"]) == 0) return null;
            return new DateTime(I32(d["year"]), I32(d["month"]), I32(d["day"]));
        }

        /// <summary>The records chosen (from initial_nsr or initial_date, up to limit unless 0), then the header line.</summary>
        string AfdTexto(Dictionary<string, object> d)
        {
            IEnumerable<string> linhas = Afd;
            if (Tem(d, "initial_nsr")) linhas = linhas.Skip(I32(d["initial_nsr"]) - 1);
            if (Tem(d, "initial_date")) linhas = linhas.Where(l => DiaDoRegistro(l) >= DiaDeJson(d["initial_date"]));
            if (Tem(d, "final_date")) linhas = linhas.Where(l => DiaDoRegistro(l) <= DiaDeJson(d["final_date"]));
            if (Tem(d, "limit") && I32(d["limit"]) > 0) linhas = linhas.Take(I32(d["limit"]));
            return string.Concat(linhas) + Cabecalho();
        }

        static DateTime DiaDoRegistro(string l)
        {
            return DateTime.ParseExact(l.Substring(10, 8), "ddMMyyyy", null);
        }
    }
}
