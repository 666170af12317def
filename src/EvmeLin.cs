/*
 * Wraps a time-clock device behind a COM-visible class that reaches it over one of two transports,
 * chosen when connecting. One is a JSON REST session, active while m_iDClassSession is set. The
 * other is a raw TCP socket, m_Socket, that carries fixed-size binary packets. Most public
 * operations check m_IsConnected, take the REST branch when a session exists, and otherwise build
 * a packet_head plus payload, call Send and decode the reply with Receive, where flag bits in
 * head.cmd carry the status. Read methods fill instance caches (users, templates, AFD buffers)
 * that cursor-style Ler calls then consume one item at a time, so a Carregar or Buscar call has to
 * come first. Socket write methods usually return true once the exchange finished and report
 * whether the device accepted the change through a separate out flag.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Briledex.iDClass;
using Briledex.iDClass.Request;
using Briledex.iDClass.Result;
using System.Drawing;

namespace Briledex
{
    using static ProtoPackets;

    /// <summary>
    /// One instance serves one device connection at a time. The static constructor sets the
    /// defaults, each instance copies them in its constructor, and the connection, session and
    /// cursor fields declared at the end are shared by every method below.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("EvmeLin.EvmeLin")]
    [Guid("52A5E378-4F45-42AC-93B1-2941BAEC4519")]
    [ComVisible(true)]
    public class EvmeLin : IEvmeLin
    {
        #region enums para status
        /// <summary>
        /// Result codes of Conectar and iDClass_Conectar. OK is set to 1 explicitly, so ErroConexao
        /// through ErroOutro take the values 2 to 5 in declaration order, and a default(ErrosRep)
        /// of 0 matches no member.
        /// </summary>
        public enum ErrosRep
        {
            OK = 1,
            ErroConexao,
            ErroAutenticacao,
            ErroNaoOcioso,
            ErroOutro
        };
        #endregion

        #region Funcoes iDClass
        /// <summary>
        /// Changes the web password and keeps the current iDClassLogin, by sending a
        /// WebLoginRequest on the REST session; without a session it logs and returns false. The
        /// result is the reply's isOK, or false when there is no reply or any exception, which is
        /// logged with its stack trace. iDClassPassword on this instance is not updated, so a later
        /// Conectar still sends the value stored before.
        /// </summary>
        public bool iDClass_WebSenha(string novaSenha)
        {
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }
            try
            {
                WebLoginRequest web = new WebLoginRequest { Login = this.iDClassLogin, Password = novaSenha };
                var st = RestJSON.SendJson<StatusResult>(m_ip, web, m_iDClassSession, this.iDClassPort);
                OnLog(st);
                if (st != null)
                    return st.isOK;
            }
            catch (Exception e)
            {
                OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Counterpart of iDClass_WebSenha that changes the web login name and resends the stored
        /// iDClassPassword with it. iDClassLogin on this instance is left as it was, so a later
        /// Conectar still logs in with the earlier name.
        /// </summary>
        public bool iDClass_WebUsuario(string novoUsuario)
        {
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }
            try
            {
                WebLoginRequest web = new WebLoginRequest { Login = novoUsuario, Password = this.iDClassPassword };
                var st = RestJSON.SendJson<StatusResult>(m_ip, web, m_iDClassSession, this.iDClassPort);
                OnLog(st);
                if (st != null)
                    return st.isOK;
            }
            catch (Exception e)
            {
                OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
            }
            return false;
        }
        #endregion

        #region Funções comuns
        /// <summary>
        /// DateTime wrapper over the out-parameter overload. A failed read gives DateTime.MinValue
        /// instead of an exception, so callers must test for that value. A successful read whose
        /// fields make no valid date makes the DateTime constructor throw.
        /// </summary>
        [ComVisible(false)]
        public DateTime LerDataHora()
        {
            int ano, mes, dia, hora, minuto, segundo;

            if (LerDataHora(out ano, out mes, out dia, out hora, out minuto, out segundo))
            {
                return new DateTime(ano, mes, dia, hora, minuto, segundo);
            }
            else
            {
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Splits the DateTime into whole fields for the out-parameter overload, so milliseconds
        /// are dropped. That overload returns true once the exchange finished even when the device
        /// refused the value, so this wrapper returns gravou, which is true only when the device
        /// accepted the write.
        /// </summary>
        [ComVisible(false)]
        public bool GravarDataHora(DateTime dt)
        {
            bool gravou;
            if (GravarDataHora(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, out gravou))
            {
                return gravou;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Object-returning form of LerEmpregador; null covers every failure, including not being
        /// connected.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco)")]
        public Empregador LerEmpregador()
        {
            string documento, cei, razaoSocial, endereco;
            int tipoDocumento;

            if (LerEmpregador(out documento, out tipoDocumento, out cei, out razaoSocial, out endereco))
            {
                return new Empregador(documento, tipoDocumento, cei, razaoSocial, endereco);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Folds the two results of the newer GravarEmpregador into one bool: false covers both a
        /// failed exchange and a write the device refused.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, out bool gravou)")]
        public bool GravarEmpregador(string Documento, int TipoDocumento, string CEI, string RazaoSocial, string Endereco)
        {
            bool gravou;
            if (GravarEmpregador(Documento, TipoDocumento, CEI, RazaoSocial, Endereco, out gravou))
            {
                return gravou;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the network settings into an Ethernet object. When the read fails, fixed
        /// placeholder strings are put in so the padding below still has four octets to work on,
        /// and the port keeps the 0 that LerConfigRede assigned.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool LerConfigRede(out string ip, out string netmask, out string gateway, out UInt16 porta)")]
        public Ethernet LerRede()
        {
            Ethernet e = new Ethernet();

            if (!LerConfigRede(out e.IP, out e.Mask, out e.Gateway, out e.Port))
            {
                e.IP = "0.0.0.0";
                e.Mask = "255.255.255.0";
                e.Gateway = "0.0.0.0";
            }

            // Assumes four dot-separated parts in each string and left-pads every octet to three
            // digits, so an octet of 7 becomes 007.
            string[] P = e.IP.Split('.');
            e.IP = P[0].PadLeft(3, '0') + "." + P[1].PadLeft(3, '0') + "." + P[2].PadLeft(3, '0') + "." + P[3].PadLeft(3, '0');
            P = e.Mask.Split('.');
            e.Mask = P[0].PadLeft(3, '0') + "." + P[1].PadLeft(3, '0') + "." + P[2].PadLeft(3, '0') + "." + P[3].PadLeft(3, '0');
            P = e.Gateway.Split('.');
            e.Gateway = P[0].PadLeft(3, '0') + "." + P[1].PadLeft(3, '0') + "." + P[2].PadLeft(3, '0') + "." + P[3].PadLeft(3, '0');

            return e;
        }
        /// <summary>
        /// Normalises the three addresses before calling GravarConfigRede. A comma is accepted in
        /// place of a dot. Each part goes through Convert.ToByte, which drops leading zeros (010
        /// becomes 10) and throws for non-numbers or values above 255, and any part count other
        /// than four raises an Exception that names the bad value. The result is gravou, so both a
        /// failed exchange and a refusal give false.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool GravarConfigRede(string ip, string netmask, string gateway, UInt16 porta, out bool gravou)")]
        public bool GravarRede(string IP, string Mask, string Gateway, UInt16 Port)
        {
            string[] ip = IP.Replace(",", ".").Split('.');
            if (ip.Length != 4) throw new Exception("'IP' invalido: " + IP);
            IP = Convert.ToByte(ip[0]) + "." + Convert.ToByte(ip[1]) + "." + Convert.ToByte(ip[2]) + "." + Convert.ToByte(ip[3]);

            ip = Mask.Replace(",", ".").Split('.');
            if (ip.Length != 4) throw new Exception("'Mascara de Rede' invalida: " + Mask);
            Mask = Convert.ToByte(ip[0]) + "." + Convert.ToByte(ip[1]) + "." + Convert.ToByte(ip[2]) + "." + Convert.ToByte(ip[3]);

            ip = Gateway.Replace(",", ".").Split('.');
            if (ip.Length != 4) throw new Exception("'Gateway' invalido: " + Gateway);
            Gateway = Convert.ToByte(ip[0]) + "." + Convert.ToByte(ip[1]) + "." + Convert.ToByte(ip[2]) + "." + Convert.ToByte(ip[3]);

            bool gravou;
            if (GravarConfigRede(IP, Mask, Gateway, Port, out gravou))
            {
                return gravou;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a dotted IPv4 string into four bytes without throwing. Commas count as dots.
        /// Splitting with a limit of 5 leaves a fifth part whenever there are extra dots, so the
        /// length check rejects too many parts as well as too few. Every part must parse as a byte,
        /// so 256 or an empty part fails. On failure result may be partly filled and must be
        /// ignored.
        /// </summary>
        private bool getIpAddr(string ip, out byte[] result)
        {
            result = new byte[4];
            string[] ipStrs = ip.Replace(",", ".").Split(new char[] { '.' }, 5);
            if (ipStrs.Length != 4) return false;
            if (!Byte.TryParse(ipStrs[0], out result[0])) return false;
            if (!Byte.TryParse(ipStrs[1], out result[1])) return false;
            if (!Byte.TryParse(ipStrs[2], out result[2])) return false;
            if (!Byte.TryParse(ipStrs[3], out result[3])) return false;
            return true;
        }

        /// <summary>
        /// Variant with an int port for callers without an unsigned 16-bit type. It forwards to
        /// LerConfigRede and widens the ushort port to int; the result is that of LerConfigRede,
        /// and all outputs stay null or 0 when it fails.
        /// </summary>
        public bool LerConfigRede_vb6(out string ip, out string netmask, out string gateway, out int porta)
        {
            ip = null;
            netmask = null;
            gateway = null;
            porta = 0;

            ushort p;
            try
            {
                p = Convert.ToUInt16(porta);
            }
            catch
            {
                return false;
            }

            bool r = LerConfigRede(out ip, out netmask, out gateway, out p);

            try
            {
                porta = Int32.Parse(p.ToString());
            }
            catch
            {
                return false;
            }

            return r;
        }

        /// <summary>
        /// Reads IP, netmask, gateway and TCP port. On the REST session one get_system_network call
        /// fills all four from a NetworkResult. On the socket a CMD_GET_NET_CFG request is answered
        /// by a packet_cfg_net whose byte fields are formatted as dotted strings. Every failure
        /// path leaves the strings null and the port 0.
        /// </summary>
        public bool LerConfigRede(out string ip, out string netmask, out string gateway, out ushort porta)
        {
            ip = null;
            netmask = null;
            gateway = null;
            porta = 0;

            if (!this.m_IsConnected) return false;

            // The REST branch always returns from inside this block and never falls through to the
            // socket code.
            if (this.m_iDClassSession != null)
            {
                NetworkResult json = (NetworkResult)RestJSON.SendJson(m_ip, "get_system_network", typeof(NetworkResult), m_iDClassSession, iDClassPort);
                OnLog(json);
                if (json != null && json.isOK)
                {
                    ip = json.IP;
                    netmask = json.Netmask;
                    gateway = json.Gateway;
                    porta = (ushort)json.Port;
                    return true;
                }
                return false;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_NET_CFG;
            if (!this.Send(ref head, null)) return false;

            object data;
            // The typed Receive only accepts a payload whose length equals the marshalled size of
            // packet_cfg_net, and it returns true with data null when the device answers with an
            // empty reply.
            if (!this.Receive(ref head, out data, typeof(packet_cfg_net)))
                return false;

            packet_cfg_net res = new packet_cfg_net();
            if (data != null)
            {
                res = (packet_cfg_net)data;
                // ntoh runs before any field is read, matching the hton applied to outgoing
                // packets; fields read before it would still be in wire order.
                res.ntoh();
                ip = String.Format("{0:d}.{1}.{2}.{3}", res.ip0, res.ip1, res.ip2, res.ip3);
                netmask = String.Format("{0}.{1}.{2}.{3}", res.nm0, res.nm1, res.nm2, res.nm3);
                gateway = String.Format("{0}.{1}.{2}.{3}", res.gw0, res.gw1, res.gw2, res.gw3);
                porta = res.porta;
                this.OnLog("Configurações de rede lidas: IP=" + ip);
                return true;
            }
            this.OnLog("Erro inesperado lendo configurações da rede do REP");
            return false;
        }

        /// <summary>
        /// Extended read that also reports the DHCP flag. It is served only on the REST session and
        /// returns false on the socket. usar_dhcp stays null on every failure path.
        /// </summary>
        public bool LerConfigRedeV2(out string ip, out string netmask, out string gateway, out int porta, out bool? usar_dhcp)
        {
            ip = null;
            netmask = null;
            gateway = null;
            usar_dhcp = null;
            porta = 0;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                NetworkResult json = (NetworkResult)RestJSON.SendJson(m_ip, "get_system_network", typeof(NetworkResult), m_iDClassSession, iDClassPort);
                OnLog(json);
                if (json != null && json.isOK)
                {
                    ip = json.IP;
                    netmask = json.Netmask;
                    gateway = json.Gateway;
                    porta = json.Port;
                    usar_dhcp = json.UseDhcp;
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Port entry point taking an int. Convert.ToUInt16 throws for values outside 0 to 65535;
        /// that is caught and reported as false before anything is sent.
        /// </summary>
        public bool GravarConfigRede_vb6(string ip, string netmask, string gateway, int porta, out bool gravou)
        {
            gravou = false;
            ushort p;
            try
            {
                p = Convert.ToUInt16(porta);
            }
            catch
            {
                return false;
            }

            return GravarConfigRede(ip, netmask, gateway, p, out gravou);
        }

        /// <summary>
        /// All three addresses are checked with getIpAddr first, so a malformed value is logged and
        /// rejected before either transport is used. The REST branch sends the strings as given and
        /// returns the device's verdict as both result and gravou. The socket branch packs the
        /// parsed bytes and the port into packet_cfg_net and expects an empty reply whose head.cmd
        /// flags give the outcome.
        /// </summary>
        public bool GravarConfigRede(string ip, string netmask, string gateway, ushort porta, out bool gravou)
        {
            gravou = false;

            if (!this.m_IsConnected) return false;

            byte[] IP;
            if (!getIpAddr(ip, out IP)) { this.OnLog("GravarConfigRede: IP inválido!"); return false; }
            byte[] Mask;
            if (!getIpAddr(netmask, out Mask)) { this.OnLog("GravarConfigRede: Netmask inválido!"); return false; }
            byte[] Gateway;
            if (!getIpAddr(gateway, out Gateway)) { this.OnLog("GravarConfigRede: Gateway inválido!"); return false; }

            if (this.m_iDClassSession != null)
            {
                NetworkRequest req = new NetworkRequest();

                req.IP = ip;
                req.Netmask = netmask;
                req.Gateway = gateway;

                StatusResult resp = RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort);
                OnLog(resp);
                return gravou = (resp != null && resp.isOK);
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_SET_NET_CFG;
            packet_cfg_net pcn = new packet_cfg_net();
            pcn.porta = porta;
            pcn.ip0 = IP[0]; pcn.ip1 = IP[1]; pcn.ip2 = IP[2]; pcn.ip3 = IP[3];
            pcn.nm0 = Mask[0]; pcn.nm1 = Mask[1]; pcn.nm2 = Mask[2]; pcn.nm3 = Mask[3];
            pcn.gw0 = Gateway[0]; pcn.gw1 = Gateway[1]; pcn.gw2 = Gateway[2]; pcn.gw3 = Gateway[3];
            // Converts multi-byte fields to wire order just before Send serialises the payload.
            pcn.hton();

            if (!this.Send(ref head, pcn)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            // A write is acknowledged by a header with no payload. CMD_GOOD_INPUT means accepted,
            // CMD_REP_NOT_IDLE means the device was busy, and any payload at all is logged as an
            // unexpected reply.
            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Gravação falhou!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            // True here means only that the exchange completed; callers must read gravou to learn
            // whether the device accepted the settings.
            return true;
        }

        /// <summary>
        /// REST-only write that also carries the port and the DHCP flag; on the socket it returns
        /// false. Unlike GravarConfigRede it does not check the address strings locally before
        /// sending them.
        /// </summary>
        public bool GravarConfigRedeV2(string ip, string netmask, string gateway, int porta, bool usar_dhcp)
        {
            if (!this.m_IsConnected) return false;
            if (this.m_iDClassSession != null)
            {
                NetworkRequest req = new NetworkRequest();
                req.IP = ip;
                req.Netmask = netmask;
                req.Gateway = gateway;
                req.Port = porta;
                req.UseDhcp = usar_dhcp;

                return RestJSON.SendJson<Briledex.iDClass.StatusResult>(m_ip, req, m_iDClassSession, iDClassPort).isOK;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// String-typed wrapper over LerInfo. Each uint counter is converted to its decimal string
        /// after the call, so a failed LerInfo still yields "0" strings and a null serial.
        /// </summary>
        public bool LerInfo_vb6(out string sn, out string tam_bobina, out string restante_bobina, out string uptime,
            out string cortes, out string papel_acumulado, out string nsr_atual)
        {
            sn = null;
            tam_bobina = "0";
            restante_bobina = "0";
            uptime = "0";
            cortes = "0";
            papel_acumulado = "0";
            nsr_atual = "0";

            uint n1;
            if (!uint.TryParse(tam_bobina, out n1)) return false;
            uint n2;
            if (!uint.TryParse(restante_bobina, out n2)) return false;
            uint n3;
            if (!uint.TryParse(uptime, out n3)) return false;
            uint n4;
            if (!uint.TryParse(cortes, out n4)) return false;
            uint n5;
            if (!uint.TryParse(papel_acumulado, out n5)) return false;
            uint n6;
            if (!uint.TryParse(nsr_atual, out n6)) return false;
            bool r = LerInfo(out sn, out n1, out n2, out n3, out n4, out n5, out n6);
            tam_bobina = n1.ToString();
            restante_bobina = n2.ToString();
            uptime = n3.ToString();
            cortes = n4.ToString();
            papel_acumulado = n5.ToString();
            nsr_atual = n6.ToString();

            return r;
        }
        /// <summary>
        /// Fetches get_about and refreshes the cached serial, model, version text and facial flag.
        /// The version is the firmware and MRP versions joined by " - ", and the model is derived
        /// from the serial through Util.ValidaModeloREP. The fields are assigned before the result
        /// is tested, and the method returns true only for reply code 200.
        /// </summary>
        private bool iDClass_Sobre()
        {
            var about = (AboutResult)RestJSON.SendJson(m_ip, "get_about", typeof(AboutResult), m_iDClassSession, iDClassPort);
            m_Serial = about.NumeroSerie;
            m_Modelo = Util.ValidaModeloREP(m_Serial);
            m_Versao = about.VersionFW + " - " + about.VersionMRP;
            m_IsFacial = about.IsFacial;

            return about.Codigo == 200;
        }
        /// <summary>
        /// Short form of LerInfo_v2 that discards the paper flag and the two version strings.
        /// </summary>
        public bool LerInfo(out string sn, out uint tam_bobina, out uint restante_bobina, out uint uptime,
            out uint cortes, out uint papel_acumulado, out uint nsr_atual)
        {
            bool paper_ok=false;
            string version, versionMRP;
            return LerInfo_v2(out sn, out tam_bobina, out restante_bobina, out uptime, out cortes, out papel_acumulado, out nsr_atual, out paper_ok, out version, out versionMRP);
        }

        /// <summary>
        /// Reads device counters. The REST path makes two calls: get_about for the serial and
        /// versions, which also refreshes m_Serial, m_Modelo and m_Versao, and
        /// get_system_information for the counters; a reply code other than 200 from either one
        /// gives false. The socket path sends CMD_GET_INFO and reads one packet_info_resp.
        /// </summary>
        public bool LerInfo_v2(out string sn, out uint tam_bobina, out uint restante_bobina, out uint uptime, 
            out uint cortes, out uint papel_acumulado, out uint nsr_atual, out bool paper_ok, out string versionFW, out string versionMRP)
        {
            sn = null;
            tam_bobina = 0;
            restante_bobina = 0;
            uptime = 0;
            cortes = 0;
            papel_acumulado = 0;
            nsr_atual = 0;
            paper_ok = false;
            versionFW = null;
            versionMRP = null;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                var about = (AboutResult)RestJSON.SendJson(m_ip, "get_about", typeof(AboutResult), m_iDClassSession, iDClassPort);
                if (about.Codigo != 200)
                    return false;

                m_Serial = about.NumeroSerie;
                m_Modelo = Util.ValidaModeloREP(m_Serial);
                m_Versao = about.VersionFW + " - " + about.VersionMRP;
                sn = about.NumeroSerie;
                versionFW = about.VersionFW;
                versionMRP = about.VersionMRP;

                var info = RestJSON.SendJson<InfoResult>(m_ip, "get_system_information", m_iDClassSession, iDClassPort);
                OnLog(info);
                if (info.Codigo != 200)
                    return false;
                papel_acumulado = info.TotalPaper;
                restante_bobina = info.CoilPaper;
                // The REST reply has no coil size, so tam_bobina is always reported as 0 on this
                // path.
                tam_bobina = 0;
                cortes = info.Cuts;
                // The REST uptime is multiplied by 60 before it is returned, so a reply of 5
                // becomes 300.
                uptime = info.UpTime * 60;
                nsr_atual = info.LastNSR;
                // A PaperOK missing from the reply counts as true.
                paper_ok = info.PaperOK ?? true;
                return true;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_INFO;
            if (!this.Send(ref head, null))
                return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_info_resp)))
                return false;

            packet_info_resp resp = new packet_info_resp();
            if (data != null)
            {
                resp = (packet_info_resp)data;
                resp.ntoh();
                papel_acumulado = resp.stats_decimetros_acum;
                restante_bobina = resp.stats_decimetros_restantes;
                tam_bobina = resp.stats_decimetros_bobina;
                cortes = resp.stats_num_cortes;
                uptime = resp.stats_uptime;
                nsr_atual = resp.stats_nsr_atual;
                // The socket path also updates m_Serial, so the Serial property shows this value
                // afterwards; paper_ok, versionFW and versionMRP are not filled here and keep
                // their false and null defaults.
                this.m_Serial = sn = resp.NumeroSerial;
                this.OnLog("Informações do REP lidas: SN=" + sn + "; Papel restante=" + resp.stats_decimetros_restantes);
                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro inesperado lendo informações do REP");
            }

            return false;
        }

        /// <summary>
        /// REST-only read of facial module details. Every output starts as "-", so a failed call or
        /// a socket connection leaves visible placeholders instead of nulls.
        /// </summary>
        public bool iDClassFacial_LerInfoFacial(out string numero_serial, out string versao_firmware, out string numero_de_faces, out string numero_de_faces_maximo)
        {
            numero_serial = versao_firmware = numero_de_faces = numero_de_faces_maximo = "-";

            if (!m_IsConnected) return false;

            if (m_iDClassSession != null)
            {
                var json = (GetAboutFacialResult)RestJSON.SendJson(m_ip, "get_about_facial", typeof(GetAboutFacialResult), m_iDClassSession, iDClassPort);
                if (json.isOK)
                {
                    numero_serial = json.SerialNumber;
                    versao_firmware = json.FirmwareVersion;
                    numero_de_faces = json.NumberOfFaces;
                    numero_de_faces_maximo = json.MaxNumberOfFaces;
                    return true;
                }
                return false;
            }

            return false;
        }
        /// <summary>
        /// Reads the device clock. On the REST session any reply code other than 200 gives false.
        /// The socket path sends CMD_GET_TIME and reads a packet_time whose year is stored as an
        /// offset from 2000.
        /// </summary>
        public bool LerDataHora(out int ano, out int mes, out int dia, out int hora, out int minuto, out int segundo)
        {
            ano = mes = dia = hora = minuto = segundo = 0;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                DateTimeResult dateTimeResult = (DateTimeResult)RestJSON.SendJson(m_ip, "get_system_date_time", typeof(DateTimeResult), m_iDClassSession, iDClassPort);
                OnLog(dateTimeResult);

                if (dateTimeResult.Codigo != 200) return false;

                ano = dateTimeResult.year;
                mes = dateTimeResult.month;
                dia = dateTimeResult.day;
                hora = dateTimeResult.hour;
                minuto = dateTimeResult.minute;
                segundo = dateTimeResult.second;
                return true;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_TIME;
            if (!this.Send(ref head, null)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_time)))
                return false;

            packet_time resp = new packet_time();
            if (data != null)
            {
                resp = (packet_time)data;
                resp.ntoh();
                // A year byte n becomes 2000 + n, so the byte range covers 2000 to 2255.
                ano = resp.Ano + 2000; mes = resp.Mes; dia = resp.Dia;
                hora = resp.Hora; minuto = resp.Minuto; segundo = resp.Segundo;
                this.OnLog("Data/Hora do REP lida: " + dia.ToString("00") + "/" + mes.ToString("00") + "/" + ano.ToString("0000") +
                    " " + hora.ToString("00") + ":" + minuto.ToString("00") + ":" + segundo.ToString("00"));
                
                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro inesperado lendo hora do REP");
            }

            return false;
        }

        /// <summary>
        /// Same read as LerDataHora, but the REST call passes true as the extra SendJson argument
        /// and also returns a timezone. The socket path never fills timezone, which stays 0.
        /// </summary>
        public bool LerDataHora671(out int ano, out int mes, out int dia, out int hora, out int minuto, out int segundo, out int timezone)
        {
            ano = mes = dia = hora = minuto = segundo = timezone = 0;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                DateTimeResult dateTimeResult = (DateTimeResult)RestJSON.SendJson(m_ip, "get_system_date_time", typeof(DateTimeResult), this.m_iDClassSession, this.iDClassPort, true);
                OnLog(dateTimeResult);

                if (dateTimeResult.Codigo != 200) return false;

                ano = dateTimeResult.year;
                mes = dateTimeResult.month;
                dia = dateTimeResult.day;
                hora = dateTimeResult.hour;
                minuto = dateTimeResult.minute;
                segundo = dateTimeResult.second;
                // The timezone string is parsed as an integer and divided by 100, so "-0300" gives
                // -300 and then -3; integer division drops a minutes part, so "+0530" gives 5.
                timezone = Convert.ToInt32(dateTimeResult.timezone) / 100;
                return true;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_TIME;
            if (!this.Send(ref head, null)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_time)))
                return false;

            packet_time resp = new packet_time();
            if (data != null)
            {
                resp = (packet_time)data;
                resp.ntoh();
                ano = resp.Ano + 2000; mes = resp.Mes; dia = resp.Dia;
                hora = resp.Hora; minuto = resp.Minuto; segundo = resp.Segundo;
                this.OnLog("Data/Hora do REP lida: " + dia.ToString("00") + "/" + mes.ToString("00") + "/" + ano.ToString("0000") +
                    " " + hora.ToString("00") + ":" + minuto.ToString("00") + ":" + segundo.ToString("00"));

                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro inesperado lendo hora do REP");
            }

            return false;
        }

        /// <summary>
        /// Sets the device clock. The REST branch returns the device's verdict as both result and
        /// gravou. The socket branch sends each field as one byte, with the year as ano - 2000;
        /// like the other socket writes it returns true once the empty reply arrives, and gravou
        /// shows whether CMD_GOOD_INPUT was set.
        /// </summary>
        public bool GravarDataHora(int ano, int mes, int dia, int hora, int minuto, int segundo, out bool gravou)
        {
            gravou = false;
            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                var dateTime = new DateTimeRequest();
                dateTime.Ano = ano;
                dateTime.Mes = mes;
                dateTime.Dia = dia;
                dateTime.Hora = hora;
                dateTime.Minuto = minuto;
                dateTime.Segundo = segundo;
                StatusResult st =
                    RestJSON.SendJson<StatusResult>(m_ip, dateTime, m_iDClassSession, iDClassPort);
                this.OnLog(st);
                return gravou = (st != null && st.isOK);
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_SET_TIME;
            packet_time req = new packet_time();
            req.Ano = (byte)(ano - 2000); req.Mes = (byte)mes; req.Dia = (byte)dia;
            req.Hora = (byte)hora; req.Minuto = (byte)minuto; req.Segundo = (byte)segundo;
            req.hton();

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro inesperado gravando hora do REP");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }
            return true;
        }

        /// <summary>
        /// Adds a timezone on the REST path, where it is sent as a signed four-digit string of
        /// whole hours times 100, with true as the extra SendJson argument. The socket path ignores
        /// timezone and sends the same packet as GravarDataHora.
        /// </summary>
        public bool GravarDataHora671(int ano, int mes, int dia, int hora, int minuto, int segundo,
            int timezone, out bool gravou)
        {
            gravou = false;
            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                var dateTime = new DateTimeRequest();
                dateTime.Ano = ano;
                dateTime.Mes = mes;
                dateTime.Dia = dia;
                dateTime.Hora = hora;
                dateTime.Minuto = minuto;
                dateTime.Segundo = segundo;
                // For timezone 3 this gives "+0300" and for -3 it gives "-0300"; zero takes the
                // second branch and is sent as "-0000".
                dateTime.Timezone = timezone > 0 ? "+" + (100 * timezone).ToString("0000") :
                    "-" + ((-100) * timezone).ToString("0000");
                StatusResult st =
                    RestJSON.SendJson<StatusResult>(m_ip, dateTime, m_iDClassSession, iDClassPort, true);
                this.OnLog(st);
                return gravou = (st != null && st.isOK);
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_SET_TIME;
            packet_time req = new packet_time();
            req.Ano = (byte)(ano - 2000); req.Mes = (byte)mes; req.Dia = (byte)dia;
            req.Hora = (byte)hora; req.Minuto = (byte)minuto; req.Segundo = (byte)segundo;
            req.hton();

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro inesperado gravando hora do REP");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }
            return true;
        }

        /// <summary>
        /// Reads the daylight saving start and end dates. Either date may be unset: an all-zero
        /// date leaves its three outputs at 0. On the socket path the year of a set date is a byte
        /// to which 2000 is added.
        /// </summary>
        public bool LerConfigHVerao(out int iAno, out int iMes, out int iDia, out int fAno, out int fMes, out int fDia)
        {
            iAno = iMes = iDia = fAno = fMes = fDia = 0;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                DayLightResult json = (DayLightResult)RestJSON.SendJson(m_ip, "get_system_daylight_saving_time", typeof(DayLightResult), m_iDClassSession, iDClassPort);
                OnLog(json);
                if (json != null && json.isOK)
                {
                    // A date counts as set when any of its three parts is non-zero.
                    if (json.Inicio.Dia != 0 || json.Inicio.Mes != 0 || json.Inicio.Ano != 0)
                    {
                        iAno = json.Inicio.Ano;
                        iMes = json.Inicio.Mes;
                        iDia = json.Inicio.Dia;
                    }

                    if (json.Fim.Dia != 0 || json.Fim.Mes != 0 || json.Fim.Ano != 0)
                    {
                        fAno = json.Fim.Ano;
                        fMes = json.Fim.Mes;
                        fDia = json.Fim.Dia;
                    }

                    return true;
                }
                return false;
            }


            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_HVERAO_CFG;
            if (!this.Send(ref head, null)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_cfg_hverao)))
                return false;

            packet_cfg_hverao resp = new packet_cfg_hverao();
            if (data != null)
            {
                resp = (packet_cfg_hverao)data;
                if (resp.HVeraoIAno != 0 || resp.HVeraoIMes != 0 || resp.HVeraoIDia != 0)
                {
                    iAno = resp.HVeraoIAno + 2000; iMes = resp.HVeraoIMes; iDia = resp.HVeraoIDia;
                }
                if (resp.HVeraoFAno != 0 || resp.HVeraoFMes != 0 || resp.HVeraoFDia != 0)
                {
                    fAno = resp.HVeraoFAno + 2000; fMes = resp.HVeraoFMes; fDia = resp.HVeraoFDia;
                }
                this.OnLog(String.Format("Config H. versão lida: {0}/{1}/{2} - {3}/{4}/{5}",
                    iDia.ToString("00"), iMes.ToString("00"), iAno.ToString("0000"),
                    fDia.ToString("00"), fMes.ToString("00"), fAno.ToString("0000")));

                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro inesperado lendo hora do REP");
            }

            return false;
        }

        /// <summary>
        /// Writes the daylight saving dates. A start or end date goes into the request only when
        /// its year is at least 2000 and its month and day are non-zero; otherwise that date is
        /// left unset in the request. The REST branch returns the device's verdict; the socket
        /// branch returns true once the empty reply arrives, with gravou showing acceptance.
        /// </summary>
        public bool GravarConfigHVerao(int iAno, int iMes, int iDia, int fAno, int fMes, int fDia, out bool gravou)
        {
            gravou = false;
            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                DayLightRequest daylightsaving = new DayLightRequest();

                if (iAno >= 2000 && iMes != 0 && iDia != 0)
                {
                    daylightsaving.Inicio.Ano = iAno;
                    daylightsaving.Inicio.Mes = iMes;
                    daylightsaving.Inicio.Dia = iDia;
                }

                if(fAno >= 2000 && fMes != 0 && fDia != 0)
                {
                    daylightsaving.Fim.Ano = fAno;
                    daylightsaving.Fim.Mes = fMes;
                    daylightsaving.Fim.Dia = fDia;
                }

                StatusResult st = 
                    RestJSON.SendJson<StatusResult>(m_ip, daylightsaving, m_iDClassSession, iDClassPort);
                this.OnLog(st);
                return gravou = (st != null && st.isOK);
            }


            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_SET_HVERAO_CFG;
            packet_cfg_hverao req = new packet_cfg_hverao();
            if (iAno >= 2000 && iMes != 0 && iDia != 0)
            {
                req.HVeraoIAno = (byte)(iAno - 2000); req.HVeraoIMes = (byte)iMes; req.HVeraoIDia = (byte)iDia;
            }
            if (fAno >= 2000 && fMes != 0 && fDia != 0)
            {
                req.HVeraoFAno = (byte)(fAno - 2000); req.HVeraoFMes = (byte)fMes; req.HVeraoFDia = (byte)fDia;
            }

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro inesperado gravando config. H. verão no REP");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }
        #endregion


        #region Funções de Config Facial iDClass
        /// <summary>
        /// REST-only call that sends nValor through SetCoilPaper. Any exception is logged with its
        /// message and turns into false, including one raised when no reply object comes back.
        /// </summary>
        public bool iDClass_DefinirBobina(int nValor)
        {
            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                try
                {
                    SetCoilPaper cp = new SetCoilPaper(nValor);

                    if (RestJSON.SendJson<StatusResult>(m_ip, cp, m_iDClassSession, iDClassPort).isOK)
                        return true;
                }
                catch (Exception ex)
                {
                    this.OnLog(ex.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// REST-only write of the three camera settings. The values are not range-checked here, and
        /// exceptions are logged and turn into false.
        /// </summary>
        public bool iDClassFacial_GravarConfiguracaoCamera(int distancia_identificacao, int brilho_leds, int brilho_ativacao_leds)
        {
            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new SetFacialModuleConfigRequest();
                req.IdentificationDistance = distancia_identificacao;
                req.LedsBrightness = brilho_leds;
                req.LedActivationBrightness = brilho_ativacao_leds;
                try
                {
                    if (RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort).isOK)
                        return true;
                }
                catch (Exception ex)
                {
                    OnLog(ex.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// REST-only read. calibration_state starts as "-1" and the numbers as 0, and they keep
        /// those values whenever the call fails or throws.
        /// </summary>
        public bool iDClassFacial_LerConfiguracaoCamera(out int distancia_identificacao, out int brilho_leds, out int brilho_ativacao_leds, out string calibration_state)
        {
            distancia_identificacao = brilho_leds = brilho_ativacao_leds = 0;
            calibration_state = "-1";

            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                try
                {
                    var resp = (GetFacialModuleConfigResult)RestJSON.SendJson(m_ip, "get_facial_module_config", typeof(GetFacialModuleConfigResult), m_iDClassSession, iDClassPort);
                    if (resp.isOK)
                    {
                        distancia_identificacao = resp.IdentificationDistance;
                        brilho_leds = resp.LedsBrightness;
                        brilho_ativacao_leds = resp.LedActivationBrightness;
                        calibration_state = resp.CalibrationState;

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    OnLog(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the device to set its facial limit to the fixed value 10000, with the caller's
        /// senha sent in the same request. Only the REST session is handled, and exceptions turn
        /// into false.
        /// </summary>
        public bool iDClassFacial_ConfigurarLimite10000Faces(string senha)
        {
            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new SetFacialLimit();
                req.FacialLimit = 10000;
                req.Password = senha;
                try
                {
                    if (RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort).isOK)
                        return true;
                }
                catch (Exception ex)
                {
                    OnLog(ex.Message);
                }
            }
            return false;
        }
        #endregion
        #region Funções de Rede

        /// <summary>
        /// Finds devices on the local IPv4 networks by UDP broadcast. For each of two ASCII probe
        /// strings it sends one datagram to port 1895 on the directed broadcast address of every
        /// IPv4 unicast address of every interface, then collects replies until a receive times
        /// out. A SocketException outside the per-address sends ends discovery, and the endpoints
        /// gathered so far, possibly none, are returned.
        /// </summary>
        [ComVisible(false)]
        public static List<IPEndPoint> ListarREPs()
        {
            List<IPEndPoint> Reps = new List<IPEndPoint>();
            int BroadPort = 1895;
            UdpClient udp = null;

            try
            {
                IPEndPoint Broadcast;
                byte[] BroadBytes;

                udp = new UdpClient();
                Broadcast = new IPEndPoint(IPAddress.Broadcast, BroadPort);

                string[] strarr = new string[2];
                strarr[0] = "RENTELIO-REP_iDX?";
                strarr[1] = "RENTELIO-REP_iDClass?";

                // Both probes go out on every interface before any reply is read, so a single
                // receive loop below gathers the answers to both.
                foreach (string ids in strarr)
                {
                    BroadBytes = Encoding.ASCII.GetBytes(ids);

                    foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {

                        foreach (UnicastIPAddressInformation address in netInterface.GetIPProperties().UnicastAddresses)
                        {
                            try
                            {
                                IPAddress addr = address.Address;
                                if (addr == null || addr.AddressFamily != AddressFamily.InterNetwork)
                                    continue;

                                IPAddress mask = address.IPv4Mask;
                                if (mask == null)
                                    continue;

                                byte[] addrBytes = addr.GetAddressBytes();
                                byte[] maskBytes = mask.GetAddressBytes();
                                if (addrBytes.Length != 4 || maskBytes.Length != 4)
                                    continue;


                                // Directed broadcast: every bit that is zero in the mask is set in
                                // the address. An address byte of 5 under a mask byte of 0 gives
                                // 255, while under a mask byte of 255 it stays 5.
                                byte[] broadBytes = new byte[4];
                                for (int i = 0; i < 4; i++)
                                {
                                    broadBytes[i] = (byte)(addrBytes[i] | ~maskBytes[i]);
                                }

                                IPEndPoint end = new IPEndPoint(new IPAddress(broadBytes), BroadPort);
                                udp.Send(BroadBytes, BroadBytes.Length, end);
                            }
                            catch (Exception)
                            {
                                // pode falhar em algumas maquinas ou configurações de rede, apenas ignora e continua com os outros.
                            }
                        }
                    }
                }

                // Set only after all sends, this one-second limit makes Receive throw a
                // SocketException once replies stop, which is what ends the loop below.
                udp.Client.ReceiveTimeout = 1000;

                while (true)
                {
                    try
                    {
                        IPEndPoint IEP;
                        byte[] bytes;
                        string resp;

                        // Receive overwrites this endpoint with the sender's address and port, so
                        // the value given here is only a starting value.
                        IEP = new IPEndPoint(IPAddress.Any, 1818);
                        bytes = udp.Receive(ref IEP);
                        resp = Encoding.ASCII.GetString(bytes);
                        int port;

                        // An iDX reply carries its TCP port after the 17-character prefix. Replies
                        // with a port that does not parse are ignored.
                        if (resp.StartsWith("RENTELIO-REP_iDX:") && resp.Length > 17 &&
                            Int32.TryParse(resp.Substring(17), out port))
                        {
                            IPEndPoint rep = new IPEndPoint(IEP.Address, port);
                            // IPEndPoint compares by address and port, so a device that answers on
                            // several interfaces appears once per distinct endpoint.
                            if (!Reps.Contains(rep))
                                Reps.Add(rep);
                        }

                        if (resp.StartsWith("RENTELIO-REP_iDClass:") && resp.Length > 16)
                        {
                            // An iDClass reply is listed on port 443. The text after the prefix is
                            // not used.
                            IPEndPoint rep = new IPEndPoint(IEP.Address, 443);
                            if (!Reps.Contains(rep))
                                Reps.Add(rep);
                        }
                    }
                    catch (SocketException)
                    {
                        break; //acabou o broadcast
                    }
                }
            }
            catch (SocketException)
            {
                // ignora!
            }
            finally
            {
                if (udp != null) udp.Close();
            }
            return Reps;
        }
        /// <summary>
        /// String form of ListarREPs for COM callers: entries written as address:port and joined by
        /// semicolons, with the trailing separator removed; an empty string means nothing answered.
        /// </summary>
        public string ProcurarREPs()
        {
            List<IPEndPoint> Reps = ListarREPs();

            StringBuilder Str = new StringBuilder();

            foreach (IPEndPoint rep in Reps)
            {
                Str.Append(rep.Address.ToString());
                Str.Append(':');
                Str.Append(rep.Port.ToString());
                Str.Append(';');
            }

            if (Str.Length > 0)
            {
                Str.Remove(Str.Length - 1, 1); //retira o último ponto-e-virgula
            }

            return Str.ToString();
        }

        #endregion

        #region Empregador
        /// <summary>
        /// Reads the employer record. The REST branch delegates to iDClass_LerEmpregador and drops
        /// its extra cpf output. The socket branch sends CMD_GET_EMPREG and converts the document
        /// and CEI fields of packet_empreg to strings with ToString.
        /// </summary>
        public bool LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco)
        {
            documento = null;
            tipoDocumento = 0;
            cei = razaoSocial = endereco = null;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                string cpf;
                return this.iDClass_LerEmpregador(out documento, out tipoDocumento, out cei, out razaoSocial, out endereco, out cpf);
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_EMPREG;
            if (!this.Send(ref head, null)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_empreg)))
                return false;

            packet_empreg resp = new packet_empreg();
            if (data != null)
            {
                resp = (packet_empreg)data;
                resp.ntoh();
                documento = resp.CNPJ_CPF.ToString();
                tipoDocumento = resp.tipo_doc;
                cei = resp.CEI.ToString();
                razaoSocial = resp.Razao;
                endereco = resp.Endereco;
                this.OnLog("Leu empregador: Razao Social:" + razaoSocial);
                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro inesperado lendo empregador do REP");
            }

            return false;
        }
        
        /// <summary>
        /// REST-only read through load_company. The document, CEI and CPF values of the reply are
        /// converted to strings here. A null reply or isOK false gives false with every string
        /// output null.
        /// </summary>
        public bool iDClass_LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco, out string cpf)
        {
            documento = null;
            tipoDocumento = 0;
            cei = razaoSocial = endereco = cpf = null;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            EmpregadorResult empregador = (EmpregadorResult)RestJSON.SendJson(m_ip, "load_company", typeof(EmpregadorResult), m_iDClassSession, iDClassPort);
            OnLog(empregador);
            if (empregador == null || empregador.isOK == false)
            {
                return false;
            }

            tipoDocumento = empregador.Empresa.DocumentoTipo;
            documento = empregador.Empresa.Documento.ToString();
            razaoSocial = empregador.Empresa.RazaoSocial;
            cei = empregador.Empresa.CEI.ToString();
            endereco = empregador.Empresa.Endereco;
            cpf = empregador.Empresa.CPF.ToString();

            return true;
        }

        /// <summary>
        /// Checks and writes the employer record. tipoDocumento must be 1 or 2. Document and CEI
        /// are cleaned and must then parse as unsigned 64-bit numbers; an empty value fails the
        /// parse. The REST branch hands the cleaned strings to iDClass_GravarEmpregador with cpf
        /// "0", which keeps the CPF already stored on the device.
        /// </summary>
        public bool GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, out bool gravou)
        {
            gravou = false;
            if (!this.m_IsConnected) return false;

            if (tipoDocumento != 1 && tipoDocumento != 2)
            {
                this.OnLog("GravarEmpregador: Tipo de Documento inválido, deve ser 1 ou 2!");
                return false;
            }

            // Dots, commas and dashes are removed and the rest trimmed, so 12.345.678-9 becomes
            // 123456789; any other character left in makes the parse below fail.
            documento = documento.Replace(".", "").Replace(",", "").Replace("-", "").Trim();
            UInt64 doc;
            if (!UInt64.TryParse(documento, out doc))
            {
                this.OnLog("GravarEmpregador: Documento inválido!");
                return false;
            }

            // The socket packet carries each 64-bit number as two 32-bit halves; for 4294967297
            // the high half is 1 and the low half is 1.
            UInt32 doc_mais_sig = (uint)(doc >> 32);
            UInt32 doc_menos_sig = (uint)(doc & 0xFFFFFFFF);

            cei = cei.Replace(".", "").Replace(",", "").Replace("-", "").Trim();
            UInt64 CEI;
            if (!UInt64.TryParse(cei, out CEI))
            {
                this.OnLog("GravarEmpregador: CEI inválido!");
                return false;
            }

            UInt32 cei_mais_sig = (uint)(CEI >> 32);
            UInt32 cei_menos_sig = (uint)(CEI & 0xFFFFFFFF);

            if (this.m_iDClassSession != null)
            {
                // Only the cleaned strings are passed on; the halves computed above are used by
                // the socket branch alone.
                return iDClass_GravarEmpregador(documento, tipoDocumento, cei, razaoSocial, endereco, "0", out gravou);
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_SET_EMPREG;
            packet_empreg req = new packet_empreg();
            req.CNPJ_CPF_mais_sig = doc_mais_sig;
            req.CNPJ_CPF_menos_sig = doc_menos_sig;
            req.CEI_mais_sig = cei_mais_sig;
            req.CEI_menos_sig = cei_menos_sig;
            req.Razao = razaoSocial;
            req.Endereco = endereco;
            req.tipo_doc = (byte)tipoDocumento;
            req.hton();

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro inesperado gravando empregador do REP");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }

        /// <summary>
        /// REST-only write of the employer. Document, CEI and CPF are cleaned the same way as in
        /// GravarEmpregador and each must parse as an unsigned 64-bit number before anything is
        /// sent. The result is the device's verdict, returned as both result and gravou.
        /// </summary>
        public bool iDClass_GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, string cpf, out bool gravou)
        {
            gravou = false;
            documento = documento.Replace(".", "").Replace(",", "").Replace("-", "").Trim();
            ulong doc;
            if (!UInt64.TryParse(documento, out doc))
            {
                this.OnLog("GravarEmpregador: Documento inválido!");
                return false;
            }

            cei = cei.Replace(".", "").Replace(",", "").Replace("-", "").Trim();
            ulong ceiNumero;
            if (!UInt64.TryParse(cei, out ceiNumero))
            {
                this.OnLog("GravarEmpregador: CEI inválido!");
                return false;
            }

            cpf = cpf.Replace(".", "").Replace(",", "").Replace("-", "").Trim();
            ulong cpfNumero;
            if (!UInt64.TryParse(cpf, out cpfNumero))
            {
                this.OnLog("GravarEmpregador: CPF inválido!");
                return false;
            }

            EmpregadorRequest empreg;
            // A cpf of 0 means keep what the device has: the current record is loaded, its CPF is
            // reused, or replaced by 1 when it is 0, and the request is built from that record so
            // fields not set below carry over. A non-zero cpf starts from a new empty request
            // instead.
            if (cpfNumero == 0)
            {
                EmpregadorResult empregador = (EmpregadorResult)RestJSON.SendJson(m_ip, "load_company", typeof(EmpregadorResult), m_iDClassSession, iDClassPort);

                this.OnLog(empregador);
                if (empregador == null || empregador.isOK == false)
                {
                    return false;
                }

                cpfNumero = (empregador.Empresa.CPF == 0) ? (ulong)1 : empregador.Empresa.CPF;
                empreg = new EmpregadorRequest(empregador.Empresa);
            }
            else
                empreg = new EmpregadorRequest();


            empreg.Empresa.DocumentoTipo = tipoDocumento;
            empreg.Empresa.Documento = doc;
            empreg.Empresa.RazaoSocial = razaoSocial;
            empreg.Empresa.CEI = ceiNumero;
            empreg.Empresa.Endereco = endereco;
            empreg.Empresa.CPF = cpfNumero;

            StatusResult st = (StatusResult)RestJSON.SendJson(m_ip, empreg, typeof(StatusResult), m_iDClassSession, iDClassPort);
            this.OnLog(st);
            return gravou = (st != null && st.isOK);
        }
        #endregion

        #region Get/Set Info
        /// <summary>
        /// REST-only read of get_system_information into plain outputs. The values are passed
        /// through unchanged; unlike LerInfo_v2, uptime is not multiplied by 60. A failed call
        /// leaves zeros, false and an empty low_paper string.
        /// </summary>
        public bool iDClass_LerInformacoesSistema(out int uptime, out int user_count, out int template_count, out int ticks,
            out int cuts, out int coil_paper, out int total_paper, out bool paper_ok, out string low_paper, out int memory,
            out int used_mrp, out int last_nsr)
        {
            uptime = user_count = template_count = ticks = cuts = coil_paper = total_paper = memory = used_mrp = last_nsr = 0;
            paper_ok = false;
            low_paper = "";

            if (!m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                GetSystemInformationResult json = (GetSystemInformationResult)RestJSON.SendJson(m_ip, "get_system_information", typeof(GetSystemInformationResult), m_iDClassSession, iDClassPort);
                if (json.isOK)
                {
                    uptime = json.uptime;
                    user_count = json.user_count;
                    template_count = json.template_count;
                    ticks = json.ticks;
                    cuts = json.cuts;
                    coil_paper = json.coil_paper;
                    total_paper = json.total_paper;
                    paper_ok = json.paper_ok;
                    low_paper = json.low_paper;
                    memory = json.memory;
                    used_mrp = json.used_mrp;
                    last_nsr = json.last_nsr;
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Imagens faciais
        /// <summary>
        /// REST-only start of remote enrolment for cpf, sent with true as the extra SendJson
        /// argument; the result is the reply's isOK.
        /// </summary>
        public bool iDClassFacial_IniciarCadastroRemoto(Int64 cpf)
        {
            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new RemoteEnrollRequest();
                req.cpf = cpf;
                if (RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort, true).isOK)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// REST-only call to cancel_remote_enroll; the result is the reply's isOK.
        /// </summary>
        public bool iDClassFacial_CancelarCadastroRemoto()
        {
            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                if (RestJSON.SendJson<StatusResult>(m_ip, "cancel_remote_enroll", m_iDClassSession, iDClassPort).isOK)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads facial_enroller_state. Both nullable outputs stay null unless the call succeeds;
        /// on success they carry the reply's values.
        /// </summary>
        public bool iDClassFacial_ObterStatusCadastroRemoto(out bool? esta_cadastrando, out bool? esta_cadastrando_remotamente)
        {
            esta_cadastrando = esta_cadastrando_remotamente = null;

            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var resp = RestJSON.SendJson<FacialEnrollerStateResult>(m_ip, "facial_enroller_state", m_iDClassSession, iDClassPort);
                if (resp.isOK)
                {
                    esta_cadastrando = resp.Enrolling;
                    esta_cadastrando_remotamente = resp.RemoteEnrolling;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uploads a base64 face image for cpf. Image and timestamp go in the body, while cpf,
        /// raw=0, do_match as 1 or 0 and the timestamp are also sent as query parameters.
        /// face_error is filled only when the failure status starts with the prefix tested below,
        /// so other failures leave it null.
        /// </summary>
        public bool iDClassFacial_CadastrarImagemB64(Int64 cpf, string image_b64, uint image_timestamp, out string face_error, bool realizar_match = true)
        {
            face_error = null;

            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new UserSetImageRequest();
                req.ImageB64 = image_b64;
                req.ImageTimestamp = image_timestamp;
                string parametros = String.Format("cpf={0}&raw=0&do_match={1}&image_timestamp={2}", cpf, realizar_match ? "1" : "0", image_timestamp);
                var st = RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort, true, parametros);
                if (st.isOK)
                    return true;
                if (st.Status.StartsWith("Erro ao cadastrar imagem"))
                    face_error = st.Status;
            }
            return false;
        }

        /// <summary>
        /// Byte-array form that base64-encodes the image and forwards every other argument
        /// unchanged.
        /// </summary>
        public bool iDClassFacial_CadastrarImagem(Int64 cpf, byte[] image, uint image_timestamp, out string face_error, bool realizar_match = true)
        {
            return iDClassFacial_CadastrarImagemB64(cpf, Convert.ToBase64String(image), image_timestamp, out face_error, realizar_match);
        }

        /// <summary>
        /// Fetches the stored face image of cpf as base64, with raw set to false. possui_face has
        /// three states: true on success, false when the status text is exactly the no-photo
        /// message tested below, and null for any other failure.
        /// </summary>
        public bool iDClassFacial_ResgatarImagemB64(Int64 cpf, out string image_b64, out bool? possui_face)
        {
            image_b64 = null;
            possui_face = null;

            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new UserGetImageRequest();
                req.cpf = cpf;
                req.raw = false;
                var resp = RestJSON.SendJson<UserGetImageResult>(m_ip, req, m_iDClassSession, iDClassPort, true);
                if (resp.isOK)
                {
                    possui_face = true;
                    image_b64 = resp.ImageB64;
                    return true;
                }
                if (resp.Status == "Usuário não tem foto cadastrada")
                    possui_face = false;
            }
            return false;
        }

        /// <summary>
        /// Decodes the base64 result. It returns false whenever the base64 form does, leaving image
        /// null while possui_face still carries the three-state answer.
        /// </summary>
        public bool iDClassFacial_ResgatarImagem(Int64 cpf, out byte[] image, out bool? possui_face)
        {
            image = null;
            string image_b64;
            if (!iDClassFacial_ResgatarImagemB64(cpf, out image_b64, out possui_face))
                return false;

            image = Convert.FromBase64String(image_b64);
            return true;
        }

        /// <summary>
        /// REST-only removal of the face image of cpf; the result is the reply's isOK.
        /// </summary>
        public bool iDClassFacial_RemoverImagem(Int64 cpf)
        {
            if (!m_IsConnected) return false;
            if (m_iDClassSession != null)
            {
                var req = new UserDestroyImage();
                req.cpf = cpf;
                if (RestJSON.SendJson<StatusResult>(m_ip, req, m_iDClassSession, iDClassPort, true).isOK)
                    return true;
            }
            return false;
        }
        #endregion

        #region Leitura de Marcações (AFD)
        /// <summary>
        /// REST-only load of AFD lines into loadAFD, with countAFD reset so LerAFD starts at the
        /// first line. initial_nsr is sent only when positive and initial_date only when given;
        /// limit defaults to 0, and a null limit also sends 0. A non-null reply counts as success
        /// even if it holds no lines.
        /// </summary>
        public bool iDClass_BuscarAFD(int? initial_nsr, DateTime? initial_date, int? limit = 0)
        {
            if (!m_IsConnected) return false;
            if (this.m_iDClassSession != null)
            {
                var req = new AFDRequest();
                if (initial_nsr != null && initial_nsr > 0) req.NSR = (int)initial_nsr;
                req.Limit = 0;
                if (limit != null) req.Limit = (int)limit;
                if (initial_date != null) req.Data = initial_date;

                AFDResultLines json = (AFDResultLines)RestJSON.SendJson(m_ip, req, typeof(AFDResultLines), m_iDClassSession, iDClassPort);
                OnLog(json);
                if (json != null)
                {
                    countAFD = 0;
                    loadAFD = json.Linhas;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Positions the AFD reader at nsr. On the REST session it loads one batch starting there
        /// into loadAFD, asking for at most 1000 lines when nsr is positive and for limit 0
        /// otherwise; LerAFD relies on that 1000 to decide whether to fetch more. On the socket it
        /// asks the device which sector and offset hold nsr and preloads sectors from there into
        /// m_AfdBuf.
        /// </summary>
        public bool BuscarAFD(int nsr, bool isRep671=false)
        {
            if (!m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                AFDRequest afdReq = new AFDRequest();
                afdReq.NSR = nsr;
                afdReq.Limit = (nsr > 0) ? 1000 : 0;
                AFDResultLines json = (AFDResultLines)RestJSON.SendJson(m_ip, afdReq, typeof(AFDResultLines), m_iDClassSession, iDClassPort, isRep671);
                OnLog(json);
                if (json != null)
                {
                    countAFD = 0;
                    loadAFD = json.Linhas;
                    return true;
                }
                return false;
            }

            // The socket reader state is cleared first, so a failed search leaves LerAFD with
            // nothing to continue from.
            m_AfdValendo = false;
            m_AfdBuf = null;

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_AFD_FIND_NSR;
            packet_afd_find_nsr_req req = new packet_afd_find_nsr_req();
            req.nsr_inicial = (uint)nsr;
            req.hton();

            if (!this.Send(ref head, req)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_afd_find_nsr_resp)))
                return false;

            packet_afd_find_nsr_resp res = new packet_afd_find_nsr_resp();
            if (data != null)
            {
                res = (packet_afd_find_nsr_resp)data;
                res.ntoh();
                this.OnLog(String.Format("NSR {0} está no setor {1}, offset {2}. Total de {3} setores.",
                    nsr, res.setor, res.offset, res.setor_max));

                int num_setores;
                // Asks for every sector from the found one to the last; AfdLerSetores caps the
                // count per call, so fewer may arrive.
                num_setores = AfdLerSetores(res.setor, (int)(res.setor_max - res.setor + 1), out m_AfdBuf);
                if (num_setores < 0) return false;

                // m_AfdSetorAtual becomes the first sector not yet fetched and
                // m_AfdSetoresRestantes the number still on the device. For setor 10, setor_max 20
                // and 5 sectors read: next sector 15, 6 remaining.
                m_AfdValendo = true;
                m_AfdSetorAtual = res.setor + (uint)num_setores;
                m_AfdOffsetAtual = res.offset;
                m_AfdSetoresRestantes = (int)(res.setor_max - m_AfdSetorAtual + 1);

                return true;
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }

            // Reached both for a busy device and for an empty reply without the busy flag, so the
            // not-found message is logged in either case.
            this.OnLog(String.Format("Não encontrou NSR {0} no REP!", nsr));
            return false;
        }

        /// <summary>
        /// Fetches up to num_setores sectors starting at setor_ini in one CMD_AFD_GET_SETORES
        /// request, capping the count at ETH_AFD_MAX_SETORES_POR_VEZ. In normal mode the reply must
        /// be a whole number of MRP_TAM_DADOS_SETOR-byte sectors and no more than requested, and
        /// the number of sectors received is returned; in raw mode the byte length is returned. An
        /// error flag, a busy device, an empty reply or a failed exchange returns -1.
        /// </summary>
        private int AfdLerSetores(uint setor_ini, int num_setores, out byte[] data, bool raw = false)
        {
            data = null;
            var num_lidos = -1;

            if (num_setores > ETH_AFD_MAX_SETORES_POR_VEZ)
            {
                num_setores = ETH_AFD_MAX_SETORES_POR_VEZ;
            }

            this.OnLog(String.Format("@AfdLerSetores(): {0} - {1}", (int)setor_ini, (int)setor_ini + num_setores - 1));
            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_AFD_GET_SETORES;
            packet_afd_get_req req = new packet_afd_get_req();
            req.setor_ini = setor_ini;
            req.raw = (byte)(raw ? 1 : 0);
            req.num_setores = (byte)num_setores;
            // The elapsed time is measured only for the log line below; subtracting two
            // Environment.TickCount values still gives the right interval across a wraparound for
            // short waits.
            var start_time = Environment.TickCount;
            req.hton();

            if (!this.Send(ref head, req)) return -1;

            if (!this.Receive(ref head, out data))
                return -1;

            var end_time = Environment.TickCount;
            OnLog(String.Format("Demorou {0} ms", end_time - start_time));

            if (data != null)
            {
                if ((head.cmd & (int)Commands.CMD_ERROR_INPUT) != 0)
                {
                    this.OnLog("Erro na leitura dos setores!");
                    data = null;
                    return -1;
                }
                else
                {
                    if (!raw)
                    {
                        if (data.Length % MRP_TAM_DADOS_SETOR != 0 || data.Length > MRP_TAM_DADOS_SETOR * num_setores)
                        {
                            this.OnLog("Número inválido de bytes recebidos (" + data.Length + ")!");
                            data = null;
                            return -1;
                        }
                        else
                        {
                            num_lidos = data.Length / MRP_TAM_DADOS_SETOR;
                            this.OnLog(String.Format("Leu {0} setores OK", num_lidos));
                        }
                    }
                    else
                    {
                        num_lidos = data.Length;
                    }
                }
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
            }
            else
            {
                this.OnLog("Erro lendo setores, não recebeu dados!");
            }

            return num_lidos;
        }

        /// <summary>
        /// Lê a próxima linha do AFD.
        /// </summary>
        public bool LerAFD(out string linha)
        {
            // Uses the form that passes false as the extra SendJson argument whenever a further
            // REST batch is fetched.
            return LerAFD(false, out linha);
        }
        /// <summary>
        /// Lê a próxima linha do AFD.
        /// </summary>
        public bool LerAFD(bool isRep671, out string linha)
        {
            // Returns one line per call and false at the end or on any error. The REST path serves
            // lines from the batch loaded by BuscarAFD or iDClass_BuscarAFD, adding "\r\n" to
            // each. The socket path scans m_AfdBuf from m_AfdOffsetAtual for the next newline,
            // loading the first batch itself from NSR 1 when none is active.
            linha = null;
            if (!m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                if (this.loadAFD == null) return false;

                // The cached batch is used up. A batch of exactly 1000 lines is taken to mean more
                // may follow, so the next batch is requested starting after the last NSR loaded. A
                // shorter batch, or an empty next batch, ends the read.
                if (this.countAFD >= this.loadAFD.Length)
                {
                    if (this.loadAFD.Length == 1000)
                    {
                        // The first nine characters of the last line are parsed as its NSR;
                        // int.Parse throws if they are not digits.
                        int lastNSRloaded = int.Parse(this.loadAFD[this.loadAFD.Length - 1].Substring(0, 9));
                        if (!BuscarAFD(lastNSRloaded + 1, isRep671) || this.loadAFD.Length == 0)
                        {
                            return false;
                        }
                    }
                    else
                        return false;
                }


                linha = this.loadAFD[this.countAFD] + "\r\n";
                this.countAFD++;
                return true;
            }

            // The line is gathered in a 400-byte buffer, and a line that reaches that length
            // without a newline is rejected.
            byte[] res = new byte[400];
            // With no active socket batch, reading starts from NSR 1.
            if (!m_AfdValendo && !BuscarAFD(1)) return false;
            if (!m_AfdValendo) return false;

            bool endline_ok = false;
            int len_linha = 0;

            while (this.m_AfdOffsetAtual < this.m_AfdBuf.Length)
            {
                byte b = this.m_AfdBuf[this.m_AfdOffsetAtual];
                res[len_linha++] = b;
                // The newline byte is kept in the returned text; a zero byte marks the end of
                // valid data and invalidates the reader.
                if (b == '\n')
                {
                    this.m_AfdOffsetAtual++;
                    endline_ok = true;
                    break;
                }
                else if (b == 0)
                {
                    this.OnLog("Recebeu EOF inesperado!");
                    m_AfdValendo = false;
                    this.m_AfdBuf = null;
                    return false;
                }
                else if (len_linha == res.Length)
                {
                    this.OnLog("Erro! Linha muito grande, esperava \\n antes!");
                    m_AfdValendo = false;
                    this.m_AfdBuf = null;
                    return false;
                }
                this.m_AfdOffsetAtual++;
            }

            // A line may cross the end of the buffer: the next sectors are fetched, m_AfdBuf is
            // replaced, and the scan resumes there with the bytes already gathered in res kept.
            // Only one refill is tried per line, and with no sectors left the read ends.
            if (!endline_ok)
            {
                if (this.m_AfdSetoresRestantes > 0)
                {
                    var num_setores = AfdLerSetores(this.m_AfdSetorAtual, this.m_AfdSetoresRestantes, out this.m_AfdBuf);
                    if (num_setores < 0)
                    {
                        this.OnLog("AfdLerSetores falhou @LerAfd lendo novos setores!");
                        m_AfdValendo = false;
                        this.m_AfdBuf = null;
                        return false;
                    }
                    this.m_AfdSetorAtual += (uint)num_setores;
                    this.m_AfdSetoresRestantes -= num_setores;
                    this.m_AfdOffsetAtual = 0;

                    while (this.m_AfdOffsetAtual < this.m_AfdBuf.Length)
                    {
                        byte b = this.m_AfdBuf[this.m_AfdOffsetAtual];
                        res[len_linha++] = b;
                        if (b == '\n')
                        {
                            this.m_AfdOffsetAtual++;
                            endline_ok = true;
                            break;
                        }
                        else if (b == 0)
                        {
                            this.OnLog("Recebeu EOF inesperado!");
                            m_AfdValendo = false;
                            this.m_AfdBuf = null;
                            return false;
                        }
                        else if (len_linha == res.Length)
                        {
                            this.OnLog("Erro! Linha muito grande, esperava \\n antes (2)!");
                            m_AfdValendo = false;
                            this.m_AfdBuf = null;
                            return false;
                        }
                        this.m_AfdOffsetAtual++;
                    }

                    if (!endline_ok)
                    {
                        this.OnLog("Não encontrou \\n e olhou em 2 setores!");
                        m_AfdValendo = false;
                        this.m_AfdBuf = null;
                        return false;
                    }
                }
                else
                {
                    this.OnLog("Não encontrou \\n e olhou até onde dava!");
                    m_AfdValendo = false;
                    this.m_AfdBuf = null;
                    return false;
                }
            }

            if (endline_ok)
            {
                // Bytes are decoded with code page 1252, one character per byte.
                Encoding enc = Encoding.GetEncoding(1252);
                linha = enc.GetString(res, 0, len_linha);
                return true;
            }

            this.OnLog("Não devia chegar aqui NUNCA!");
            return false;
        }

        /// <summary>
        /// Returns the whole AFD as one string, or an empty string on failure. The REST session
        /// gets it in one call. The socket path rebuilds it: it reads device info and employer data
        /// for a header, streams every line through LerAFD while tracking the earliest and latest
        /// timestamps and counting record types 2 to 5, then puts a header line in front and a
        /// trailer line at the end.
        /// </summary>
        public string ObterCompletoAFD(bool isRep671=false)
        {
            if (!m_IsConnected) return "";

            if (this.m_iDClassSession != null)
            {
                AFDRequest req = new AFDRequest();
                AFDResultString json = (AFDResultString)RestJSON.SendJson(m_ip, req, typeof(AFDResultString), m_iDClassSession, iDClassPort, isRep671);
                OnLog(json);
                if (json != null)
                {
                    return json.Value;
                }
                return "";
            }

            /*
             * Levantar dados para cabeçalho: número de série, empregador e datas
             */
            if (!BuscarAFD(1, false)) return "";
            // BuscarAFD above has already positioned the reader at NSR 1; LerInfo and
            // LerEmpregador do not touch the AFD fields, so LerAFD below continues from there.
            string sn;
            uint tam_bobina;
            uint restante_bobina;
            uint uptime;
            uint cortes;
            uint papel_acumulado;
            uint nsr_atual;
            if (!LerInfo(out sn, out tam_bobina, out restante_bobina, out uptime, out cortes, out papel_acumulado, out nsr_atual)) return "";
            int tipoEmpregador;
            string documento, cei, razaoSocial, endereco;
            if (!LerEmpregador(out documento, out tipoEmpregador, out cei, out razaoSocial, out endereco)) return "";



            /*
             * Carregar as linhas para calcular as datas e a quantidade de cada tipo de marcação
             */
            StringBuilder Ret = new StringBuilder();
            string l;
            string format = "ddMMyyyyHHmm";
            DateTime firstTime = DateTime.MaxValue;
            DateTime lastTime = DateTime.MinValue;
            int contMarc2, contMarc3, contMarc4, contMarc5;
            contMarc2 = contMarc3 = contMarc4 = contMarc5 = 0;

            while (LerAFD(out l))
            {
                Ret.Append(l);

                // Lines longer than nine characters are read with the record type at index 9 and a
                // ddMMyyyyHHmm timestamp at index 10; such a line must be at least 22 characters
                // long, and ParseExact throws if those twelve characters do not match the format.
                if (l.Length > 9)
                {
                    DateTime currentTime = DateTime.ParseExact(l.Substring(10, 12),
                                                               format,
                                                               CultureInfo.InvariantCulture);
                    if (currentTime > lastTime)
                        lastTime = currentTime;
                    if (currentTime < firstTime)
                        firstTime = currentTime;

                    string tipoLinha = l.Substring(9, 1);
                    switch (tipoLinha)
                    {
                        case "2":
                            contMarc2++;
                            break;
                        case "3":
                            contMarc3++;
                            break;
                        case "4":
                            contMarc4++;
                            break;
                        case "5":
                            contMarc5++;
                            break;
                    }

                }
            }

            // Header: a fixed prefix, the employer type, the document padded to 14 digits, CEI to
            // 12, the company name padded with spaces to 150, the serial to 17, then the first and
            // last record dates and the current time. With no timestamped lines firstTime stays
            // DateTime.MaxValue and lastTime DateTime.MinValue, and they are printed as they are.
            Ret.Insert(0, String.Format("0000000001{0}{1}{2}{3}{4}{5:ddMMyyyy}{6:ddMMyyyy}{7:ddMMyyyyHHmm}\r\n",
                tipoEmpregador, documento.PadLeft(14, '0'), cei.PadLeft(12, '0'), razaoSocial.PadRight(150, ' '),
                sn.PadLeft(17, '0'), firstTime, lastTime, DateTime.Now));

            // Trailer: nine 9s, the four record-type counts each zero-padded to nine digits, and a
            // final 9.
            Ret.AppendFormat("999999999{0}{1}{2}{3}9\r\n", contMarc2.ToString().PadLeft(9, '0'), contMarc3.ToString().PadLeft(9, '0'),
                contMarc4.ToString().PadLeft(9, '0'), contMarc5.ToString().PadLeft(9, '0'));

            return Ret.ToString();
        }
        #endregion
        #region Usuários
        /// <summary>
        /// Snapshot of the users loaded by CarregarUsuarios as a DataTable. It returns null when
        /// nothing has been loaded for the active transport or when filling the table throws.
        /// Socket records have no CPF or image timestamp, so those columns get 0.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool LerUsuario(out Int64 pis, out string nome, out int codigo, out string senha, out string barras, out uint rfid, out int privilegios, out int ndig) para ler um usuário de cada vez até que retorne false")]
        public DataTable Usuarios
        {
            get
            {
                if (m_iDClassSession != null)
                {
                    if (m_usridClass == null) return null;
                }
                else if (m_Usuarios == null)
                {
                    return null;
                }

                try
                {
                    DataTable dt = new DataTable("usuarios");
                    dt.Columns.Add("Nome", typeof(string));
                    dt.Columns.Add("PIS", typeof(UInt64));
                    dt.Columns.Add("CPF", typeof(UInt64));
                    dt.Columns.Add("Codigo", typeof(UInt32));
                    dt.Columns.Add("Senha", typeof(string));
                    dt.Columns.Add("Barras", typeof(string));
                    dt.Columns.Add("RFID", typeof(UInt32));
                    dt.Columns.Add("Priv", typeof(UInt32));
                    dt.Columns.Add("Num_Dig", typeof(UInt32));
                    dt.Columns.Add("Timestamp", typeof(UInt32));

                    if (m_iDClassSession != null)
                    {
                        for (int i = 0; i < m_usridClass.ListUsers.Length; i++)
                        {
                            User usr = m_usridClass.ListUsers[i];
                            dt.Rows.Add(usr.Nome, usr.PIS, usr.CPF, usr.Codigo ?? 0, usr.Senha, usr.Barras,
                                usr.RfId ?? 0, usr.Admin ?? false, usr.TemplatesCount, usr.ImageTimestamp ?? 0);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < m_Usuarios.Count; i++)
                        {
                            dt.Rows.Add(m_Usuarios[i].Nome, m_Usuarios[i].PIS, 0, m_Usuarios[i].codigo, m_Usuarios[i].Senha,
                                m_Usuarios[i].Barras, m_Usuarios[i].cartao_rfid, m_Usuarios[i].privilegios, m_Usuarios[i].num_digitais, 0);
                        }
                    }

                    // AcceptChanges marks the added rows as unchanged, so the returned table has
                    // no pending edits.
                    dt.AcceptChanges();
                    return dt;
                }
                catch (Exception e)
                {
                    OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
                }
                return null;
            }
        }

        /// <summary>
        /// Loads every user into the cache for LerUsuario and Usuarios. incluir_ndig selects the
        /// request that includes finger data: templates on the REST session, the NDIG list command
        /// on the socket.
        /// </summary>
        public bool CarregarUsuarios(bool incluir_ndig, out int num_usuarios)
        {
            return CarregarUsuariosBase(incluir_ndig, false, out num_usuarios);
        }

        /// <summary>
        /// Same load, but the REST requests pass true as the extra SendJson argument; the socket
        /// path is identical.
        /// </summary>
        public bool CarregarUsuarios671(bool incluir_ndig, out int num_usuarios)
        {
            return CarregarUsuariosBase(incluir_ndig, true, out num_usuarios);
        }

        /// <summary>
        /// Facial form of the load: it uses the CarregarUsuarios671 request and never asks for
        /// templates.
        /// </summary>
        public bool iDClassFacial_CarregarUsuarios(out int nun_usuarios)
        {
            return CarregarUsuarios671(false, out nun_usuarios);
        }

        /// <summary>
        /// Clears both user caches and the cursor, then loads every user. On the REST session it
        /// pages through the list until a page is empty or fails, adding each page to m_usridClass.
        /// A failed first page still returns true with zero users.
        /// </summary>
        private bool CarregarUsuariosBase(bool incluir_ndig, bool isRep671, out int num_usuarios)
        {
            m_Usuarios = null;
            m_usridClass = null;
            m_CurUsuario = 0;
            num_usuarios = 0;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                while (true)
                {
                    UserRequest userIndexes = new UserRequest();
                    m_hasTemplateidClass = incluir_ndig;
                    userIndexes.Templates = incluir_ndig;
                    userIndexes.Offset = m_CurUsuario;
                    var res = (UserResult)RestJSON.SendJson(m_ip, userIndexes, typeof(UserResult), m_iDClassSession, iDClassPort, isRep671);

                    OnLog(res);
                    // An empty page marks the end of the list; a failed or null reply ends loading
                    // the same way.
                    if (res == null || !res.isOK || res.ListUsers.Length == 0)
                        break;

                    // The cursor doubles as the next Offset, counting the users gathered so far.
                    m_CurUsuario += res.ListUsers.Length;
                    if (m_usridClass == null)
                        m_usridClass = res;
                    else
                        m_usridClass.AddUsers(res.ListUsers);
                }

                num_usuarios = (m_usridClass == null) ? 0 : m_usridClass.TotalUsers;
                // Reset so the LerUsuario walk starts at the first cached user.
                m_CurUsuario = 0;
                return true;
            }

            // The socket path sends one list request and then reads packets of whole
            // packet_usr_info records until an empty reply, or until a packet holds fewer than
            // ETH_MAX_USERS_PER_PACKET records; a full packet is taken to mean more follow.
            packet_head head = new packet_head();
            if (incluir_ndig)
                head.cmd = (int)Commands.CMD_GET_USR_LIST_NDIG;
            else
                head.cmd = (int)Commands.CMD_GET_USR_LIST;
            head.len = 0;

            if (!this.Send(ref head, null)) return false;

            int l_num_usuarios = 0;
            m_Usuarios = new List<packet_usr_info>();
            int num_recebidos;

            do
            {
                byte[] data_recv;

                if (!this.Receive(ref head, out data_recv))
                {
                    m_Usuarios = null;
                    m_CurUsuario = 0;
                    return false;
                }

                if (data_recv == null)
                {
                    if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                    {
                        this.OnLog("REP não está ocioso!");
                        m_Usuarios = null;
                        m_CurUsuario = 0;
                        return false;
                    }
                    break; //acabou
                }

                int UsrSize = Marshal.SizeOf(typeof(packet_usr_info));
                // A payload that is not an exact multiple of the record size discards everything
                // gathered so far and fails.
                if (data_recv.Length % UsrSize != 0)
                {
                    m_Usuarios = null;
                    m_CurUsuario = 0;
                    OnLog(String.Format("Numero invalido de bytes recebido, esperava multiplo de {0}, recebeu {1}", UsrSize, data_recv.Length));
                    return false;
                }

                num_recebidos = data_recv.Length / UsrSize;
                byte[] buf = new byte[UsrSize];
                for (int i = 0; i < num_recebidos; i++)
                {
                    Array.Copy(data_recv, i * UsrSize, buf, 0, UsrSize);
                    packet_usr_info usr = (packet_usr_info)ReadStruct(buf, typeof(packet_usr_info));
                    usr.ntoh();
                    this.OnLog("Recebeu usuário: " + usr.Nome + " ; PIS:" + usr.pis_menos_sig);
                    m_Usuarios.Add(usr);
                    l_num_usuarios++;
                }
            } while (num_recebidos >= ETH_MAX_USERS_PER_PACKET);

            num_usuarios = l_num_usuarios;
            if (l_num_usuarios == 0)
                this.OnLog("Nenhum usuário no REP!");

            return true;
        }

        /// <summary>
        /// String-PIS wrapper over LerUsuario; the PIS read is returned as its decimal string, or
        /// "0" when nothing was read.
        /// </summary>
        public bool LerUsuario_vb6(out string pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig)
        {
            pis = "0";
            codigo = 0;
            rfid = 0;
            privilegios = 0;
            ndig = 0;
            nome = senha = barras = null;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            bool r = LerUsuario(out l, out nome, out codigo, out senha, out barras, out rfid, out privilegios, out ndig);
            pis = l.ToString();
            return r;
        }

        /// <summary>
        /// Next user of the cache, identified by CPF; served only on the REST session. ndig is the
        /// number of templates returned, and an RFID above 2147483648 is reported as 0.
        /// </summary>
        public bool LerUsuario671(out Int64 cpf, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig)
        {
            cpf = 0;
            codigo = 0;
            rfid = 0;
            privilegios = 0;
            ndig = 0;
            nome = senha = barras = null;

            if (this.m_iDClassSession != null)
            {
                Int64 matricula;
                string[] templates;
                bool r = this.iDClass_LerUsuario671(out cpf, out nome, out matricula, out codigo, out senha, out barras, out rfid, out privilegios, out templates);
                if (templates != null)
                    ndig = templates.Length;
                if (rfid > 2147483648u)
                    rfid = 0;
                return r;
            }

            return false;
        }

        /// <summary>
        /// Cursor read: returns the user at m_CurUsuario and advances it, so repeated calls walk
        /// the list loaded by CarregarUsuarios. On the socket, passing the end clears the cache and
        /// cursor, so a second walk needs a new load. The REST branch delegates to
        /// iDClass_LerUsuario, which can also fetch pages itself.
        /// </summary>
        public bool LerUsuario(out Int64 pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig)
        {
            pis = 0;
            codigo = 0;
            rfid = 0;
            privilegios = 0;
            ndig = 0;
            nome = senha = barras = null;

            if (this.m_iDClassSession != null)
            {
                Int64 matricula;
                string[] templates;
                bool r = this.iDClass_LerUsuario(out pis, out nome, out matricula, out codigo, out senha, out barras, out rfid, out privilegios, out templates);
                if (templates != null)
                    ndig = templates.Length;
                if (rfid > 2147483648u)
                    rfid = 0;
                return r;
            }

            if (m_Usuarios == null || m_CurUsuario >= m_Usuarios.Count)
            {
                m_Usuarios = null;
                m_CurUsuario = 0;
                return false;
            }

            pis = (Int64)m_Usuarios[m_CurUsuario].PIS;
            nome = m_Usuarios[m_CurUsuario].Nome;
            codigo = (int)m_Usuarios[m_CurUsuario].codigo;
            senha = m_Usuarios[m_CurUsuario].Senha;
            barras = m_Usuarios[m_CurUsuario].Barras;
            rfid = m_Usuarios[m_CurUsuario].cartao_rfid;
            privilegios = m_Usuarios[m_CurUsuario].privilegios;
            ndig = m_Usuarios[m_CurUsuario].num_digitais;
            m_CurUsuario++;

            return true;
        }

        /// <summary>
        /// Returns the cached user at m_CurUsuario and advances the cursor. When the cache is
        /// missing or used up it asks the device for the page starting at the cursor and appends
        /// it, so it also works without an earlier CarregarUsuarios; an empty or failed page ends
        /// the walk with false. privilegios is 1 for admins and 0 otherwise, and a missing code or
        /// RFID becomes 0.
        /// </summary>
        public bool iDClass_LerUsuario(out Int64 pis, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates)
        {
            pis = codigo = privilegios = 0;
            rfid = 0;
            nome = senha = barras = null;
            templates = null;
            matricula = 0;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            if (m_usridClass == null || m_usridClass.ListUsers.Length <= m_CurUsuario)
            {
                UserRequest userIndexes = new UserRequest { Offset = m_CurUsuario };
                var res = (UserResult)RestJSON.SendJson(m_ip, userIndexes, typeof(UserResult), m_iDClassSession, iDClassPort);

                OnLog(res);
                if (res == null || !res.isOK || res.ListUsers.Length == 0)
                    return false;

                if (m_usridClass == null)
                    m_usridClass = res;
                else
                    m_usridClass.AddUsers(res.ListUsers);
            }

            User usr = m_usridClass.ListUsers[m_CurUsuario];

            pis = (Int64)usr.PIS;
            nome = usr.Nome;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            barras = usr.Barras;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            matricula = usr.Matricula;
            templates = usr.Templates;

            this.m_CurUsuario++;

            return true;
        }

        /// <summary>
        /// Same cursor walk as iDClass_LerUsuario, but pages are requested with true as the extra
        /// SendJson argument and the CPF is returned in place of the PIS.
        /// </summary>
        public bool iDClass_LerUsuario671(out Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates)
        {
            cpf = codigo = privilegios = 0;
            rfid = 0;
            nome = senha = barras = null;
            templates = null;
            matricula = 0;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            if (m_usridClass == null || m_usridClass.ListUsers.Length <= m_CurUsuario)
            {
                UserRequest userIndexes = new UserRequest { Offset = m_CurUsuario };
                var res = (UserResult)RestJSON.SendJson(m_ip, userIndexes, typeof(UserResult), m_iDClassSession, iDClassPort, true);

                OnLog(res);
                if (res == null || !res.isOK || res.ListUsers.Length == 0)
                    return false;

                if (m_usridClass == null)
                    m_usridClass = res;
                else
                    m_usridClass.AddUsers(res.ListUsers);
            }

            User usr = m_usridClass.ListUsers[m_CurUsuario];

            cpf = (Int64)usr.CPF;
            nome = usr.Nome;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            barras = usr.Barras;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            matricula = usr.Matricula;
            templates = usr.Templates;

            this.m_CurUsuario++;

            return true;
        }

        /// <summary>
        /// Facial form of the cursor walk: no barcode or templates, and possui_face taken from the
        /// user record, false when absent.
        /// </summary>
        public bool iDClassFacial_LerUsuario(out Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out uint rfid, out int privilegios, out bool possui_face)
        {
            cpf = codigo = privilegios = 0;
            rfid = 0;
            nome = senha = null;
            possui_face = false;
            matricula = 0;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            if (m_usridClass == null || m_usridClass.ListUsers.Length <= m_CurUsuario)
            {
                UserRequest userIndexes = new UserRequest { Offset = m_CurUsuario };
                var res = (UserResult)RestJSON.SendJson(m_ip, userIndexes, typeof(UserResult), m_iDClassSession, iDClassPort, true);

                OnLog(res);
                if (res == null || !res.isOK || res.ListUsers.Length == 0)
                    return false;

                if (m_usridClass == null)
                    m_usridClass = res;
                else
                    m_usridClass.AddUsers(res.ListUsers);
            }

            User usr = m_usridClass.ListUsers[m_CurUsuario];

            cpf = (Int64)usr.CPF;
            nome = usr.Nome;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            matricula = usr.Matricula;
            possui_face = usr.PossuiFace ?? false;

            this.m_CurUsuario++;

            return true;
        }
        /// <summary>
        /// Cursor into the cached user list, shared by every Ler*Usuario walk and used as the
        /// paging offset while CarregarUsuariosBase loads; Conectar, Desconectar and each load set
        /// it back to 0.
        /// </summary>
        int m_CurUsuario = 0;
        /// <summary>
        /// Looks up one user by a PIS given as text; text that does not parse as Int64 returns
        /// false.
        /// </summary>
        public bool LerDadosUsuario_vb6(string pis, out string nome, out int codigo, out string senha, 
            out string barras, out uint rfid, out int privilegios)
        {
            nome = null;
            senha = null;
            codigo = 0;
            barras = null;
            rfid = 0;
            privilegios = 0;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return LerDadosUsuario(l, out nome, out codigo, out senha, out barras, out rfid, out privilegios);
        }

        /// <summary>
        /// Looks up one user by PIS without moving the cursor. A PIS of 0 or less fails at once.
        /// The REST branch delegates to iDClass_LerDadosUsuario. The socket branch sends the PIS as
        /// two 32-bit halves in CMD_GET_USR_INFO and expects one packet_usr_info back; an empty
        /// reply means not found or busy.
        /// </summary>
        public bool LerDadosUsuario(Int64 pis, out string nome, out int codigo, out string senha, 
            out string barras, out uint rfid, out int privilegios)
        {
            nome = null;
            senha = null;
            codigo = 0;
            barras = null;
            rfid = 0;
            privilegios = 0;

            if (pis <= 0) return false;

            if (!m_IsConnected) return false;

            UInt64 pis64 = (UInt64)pis;

            if (this.m_iDClassSession != null)
            {
                Int64 matricula;
                string[] templates;
                return this.iDClass_LerDadosUsuario(pis, out nome, out matricula, out codigo, out senha, out barras, out rfid, out privilegios, out templates);
            }

            UInt32 pis_mais_sig = (uint)(pis64 >> 32);
            UInt32 pis_menos_sig = (uint)(pis64 & 0xFFFFFFFF);

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_USR_INFO;
            packet_usr_pis_req req = new packet_usr_pis_req();
            req.pis_mais_sig = pis_mais_sig; req.pis_menos_sig = pis_menos_sig;
            req.hton();
            if (!this.Send(ref head, req)) return false;

            object data;
            if (!this.Receive(ref head, out data, typeof(packet_usr_info)))
                return false;

            packet_usr_info resp = new packet_usr_info();
            if (data != null)
            {
                resp = (packet_usr_info)data;
                resp.ntoh();
                nome = resp.Nome;
                senha = resp.Senha;
                codigo = (int)resp.codigo;
                barras = resp.Barras;
                rfid = resp.cartao_rfid;
                privilegios = resp.privilegios;
                this.OnLog("Usuario encontrado no REP: " + resp.Nome);
            }
            else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
                return false;
            }
            else
            {
                this.OnLog("Usuário não encontrado no REP");
                return false;
            }

            return true;
        }

        /// <summary>
        /// CPF lookup, served only on the REST session.
        /// </summary>
        public bool LerDadosUsuario671(Int64 cpf, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios)
        {
            nome = null;
            senha = null;
            codigo = 0;
            barras = null;
            rfid = 0;
            privilegios = 0;

            if (cpf <= 0) return false;

            if (!m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                Int64 matricula;
                string[] templates;
                return this.iDClass_LerDadosUsuario671(cpf, out nome, out matricula, out codigo, out senha, out barras, out rfid, out privilegios, out templates);
            }

            return false;
        }

        /// <summary>
        /// Searches the cached list first and, on a miss, asks the device for exactly that PIS;
        /// anything other than one returned user counts as not found. A user fetched here is not
        /// added to the cache.
        /// </summary>
        public bool iDClass_LerDadosUsuario(Int64 pis, out string nome, out Int64 matricula, out int codigo, out string senha, 
            out string barras, out uint rfid, out int privilegios, out string[] templates)
        {
            nome = senha = barras = null;
            codigo = privilegios = 0;
            rfid = 0;
            matricula = 0;
            templates = null;

            if (pis <= 0)
                return false;
            
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            UInt64 pis64 = (UInt64)pis;
            User usr = m_usridClass == null ? null : m_usridClass.ListUsers.FirstOrDefault(u => u.PIS == pis64);
            if (usr == null)
            {
                UserRequest userRequest = new UserRequest { ListPIS = new UInt64[] { pis64 } };
                var ret = (UserResult)RestJSON.SendJson(m_ip, userRequest, typeof(UserResult), m_iDClassSession, iDClassPort);
                OnLog(ret);
                if (ret == null || !ret.isOK || ret.ListUsers == null || ret.ListUsers.Length != 1)
                    return false;
                usr = ret.ListUsers[0];
            }

            nome = usr.Nome;
            matricula = usr.Matricula;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            barras = usr.Barras;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            templates = usr.Templates;

            return true;
        }

        /// <summary>
        /// Same lookup keyed by CPF, with true as the extra SendJson argument.
        /// </summary>
        public bool iDClass_LerDadosUsuario671(Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates)
        {
            nome = senha = barras = null;
            codigo = privilegios = 0;
            rfid = 0;
            matricula = 0;
            templates = null;

            if (cpf <= 0)
                return false;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            UInt64 cpf64 = (UInt64)cpf;
            User usr = m_usridClass == null ? null : m_usridClass.ListUsers.FirstOrDefault(u => u.CPF == cpf64);
            if (usr == null)
            {
                UserRequest userRequest = new UserRequest { ListCPF = new UInt64[] { cpf64 } };
                var ret = (UserResult)RestJSON.SendJson(m_ip, userRequest, typeof(UserResult), this.m_iDClassSession, this.iDClassPort, true);
                OnLog(ret);
                if (ret == null || !ret.isOK || ret.ListUsers == null || ret.ListUsers.Length != 1)
                    return false;
                usr = ret.ListUsers[0];
            }

            nome = usr.Nome;
            matricula = usr.Matricula;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            barras = usr.Barras;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            templates = usr.Templates;

            return true;
        }

        /// <summary>
        /// CPF lookup for facial use that also reports whether a face is stored and its image
        /// timestamp, 0 when absent.
        /// </summary>
        public bool iDClassFacial_LerDadosUsuario(Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out uint rfid, out int privilegios, out bool possui_face, out uint image_timestamp)
        {
            nome = senha = null;
            possui_face = false;
            codigo = privilegios = 0;
            rfid = 0u;
            matricula = 0;
            image_timestamp = 0u;

            if (cpf <= 0)
                return false;

            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }

            UInt64 cpf64 = (UInt64)cpf;
            User usr = m_usridClass == null ? null : m_usridClass.ListUsers.FirstOrDefault(u => u.CPF == cpf64);
            if (usr == null)
            {
                UserRequest userRequest = new UserRequest { ListCPF = new UInt64[] { cpf64 } };
                var ret = (UserResult)RestJSON.SendJson(m_ip, userRequest, typeof(UserResult), this.m_iDClassSession, this.iDClassPort, true);
                OnLog(ret);
                if (ret == null || !ret.isOK || ret.ListUsers == null || ret.ListUsers.Length != 1)
                    return false;
                usr = ret.ListUsers[0];
            }

            nome = usr.Nome;
            matricula = usr.Matricula;
            senha = usr.Senha;
            codigo = usr.Codigo.HasValue ? (Int32)usr.Codigo : 0;
            rfid = usr.RfId.HasValue ? (uint)usr.RfId : 0;
            privilegios = (usr.Admin ?? false) ? 1 : 0;
            possui_face = usr.PossuiFace ?? false;
            image_timestamp = usr.ImageTimestamp.HasValue ? (uint)usr.ImageTimestamp : 0u;

            return true;
        }

        /// <summary>
        /// Text-PIS wrapper; text that does not parse returns false with removeu false.
        /// </summary>
        public bool RemoverUsuario_vb6(string pis, out bool removeu)
        {
            removeu = false;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return RemoverUsuario(l, out removeu);
        }

        /// <summary>
        /// Deletes a user by PIS. On the REST session the reply decides both result and removeu,
        /// and the cached copy is set aside by zeroing its PIS, so PIS lookups no longer match it
        /// while the entry itself stays in the list. The socket path sends CMD_DELETE_USER and
        /// returns true once the empty reply arrives, with removeu showing acceptance.
        /// </summary>
        public bool RemoverUsuario(Int64 pis, out bool removeu)
        {
            removeu = false;
            if (!this.m_IsConnected) return false;
            if (this.m_iDClassSession != null)
            {
                UserDeleteRequest userDel = new UserDeleteRequest((UInt64)pis);

                var st = RestJSON.SendJson<StatusResult>(m_ip, userDel, m_iDClassSession, iDClassPort);
                OnLog(st);
                // apaga do cache em memoria
                if (m_usridClass != null)
                {
                    for (int i = 0; i < m_usridClass.ListUsers.Length; ++i)
                    {
                        if ((Int64)m_usridClass.ListUsers[i].PIS == pis)
                        {
                            m_usridClass.ListUsers[i].PIS = 0;
                            break;
                        }
                    }
                }

                return removeu = (st != null && st.isOK);
            }

            UInt32 pis_mais_sig = (uint)(pis >> 32);
            UInt32 pis_menos_sig = (uint)(pis & 0xFFFFFFFF);

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_DELETE_USER;
            packet_usr_pis_req req = new packet_usr_pis_req();
            req.pis_mais_sig = pis_mais_sig; req.pis_menos_sig = pis_menos_sig;
            req.hton();

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Remoção OK!");
                    removeu = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Exclusão de usuário falhou!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }

        /// <summary>
        /// CPF-keyed delete, served only on the REST session; the cached entry's CPF is zeroed in
        /// the same way.
        /// </summary>
        public bool RemoverUsuario671(Int64 cpf, out bool removeu)
        {
            removeu = false;
            if (!this.m_IsConnected) return false;
            if (this.m_iDClassSession != null)
            {
                UserDeleteRequest userDel = new UserDeleteRequest((UInt64)cpf);

                var st = RestJSON.SendJson<StatusResult>(m_ip, userDel, m_iDClassSession, iDClassPort, true);
                OnLog(st);
                // apaga do cache em memoria
                if (m_usridClass != null)
                {
                    for (int i = 0; i < m_usridClass.ListUsers.Length; ++i)
                    {
                        if ((Int64)m_usridClass.ListUsers[i].CPF == cpf)
                        {
                            m_usridClass.ListUsers[i].CPF = 0;
                            break;
                        }
                    }
                }

                return removeu = (st != null && st.isOK);
            }


            return false;
        }

        /// <summary>
        /// Text-PIS wrapper over GravarUsuario; text that does not parse returns false.
        /// </summary>
        public bool GravarUsuario_vb6(string pis, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou)
        {
            gravou = false;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return GravarUsuario(l, nome, codigo, senha, barras, rfid, privilegios, out gravou);
        }

        /// <summary>
        /// Creates or updates a user by PIS. nome is cut to TAM_NOME_USUARIO characters and the PIS
        /// to its first 12 decimal digits, so 1234567890123 becomes 123456789012. The REST branch
        /// delegates with matricula 0 and no templates. The socket branch sends a packet_usr_info
        /// through CMD_CREATE_UPDATE_USER.
        /// </summary>
        public bool GravarUsuario(Int64 pis, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou)
        {
            gravou = false;

            if (!this.m_IsConnected) return false;

            if (nome.Length > TAM_NOME_USUARIO) nome = nome.Substring(0, TAM_NOME_USUARIO);
            if (pis.ToString().Length > 12) pis = Convert.ToInt64(pis.ToString().Substring(0, 12));

            if (this.m_iDClassSession != null)
            {
                return this.iDClass_GravarUsuario(pis, nome, 0, codigo, senha, barras, rfid, privilegios, null, out gravou);
            }

            UInt32 pis_mais_sig = (uint)(pis >> 32);
            UInt32 pis_menos_sig = (uint)(pis & 0xFFFFFFFF);
            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_CREATE_UPDATE_USER;
            packet_usr_info req = new packet_usr_info();
            req.pis_mais_sig = pis_mais_sig; 
            req.pis_menos_sig = pis_menos_sig;
            req.Nome = nome; req.Senha = senha; req.codigo = (uint)codigo; req.Barras = barras;
            req.cartao_rfid = rfid;
            // privilegios must fit in a byte here; Convert.ToByte throws for values outside 0 to
            // 255.
            req.privilegios = Convert.ToByte(privilegios);
            req.hton();

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Gravação de usuário falhou!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }
        /// <summary>
        /// CPF form of GravarUsuario, served only on the REST session; the CPF is cut to its first
        /// 11 decimal digits.
        /// </summary>
        public bool GravarUsuario671(Int64 cpf, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou)
        {
            gravou = false;

            if (!this.m_IsConnected) return false;

            if (nome.Length > TAM_NOME_USUARIO) nome = nome.Substring(0, TAM_NOME_USUARIO);
            if (cpf.ToString().Length > 11) cpf = Convert.ToInt64(cpf.ToString().Substring(0, 11));

            if (this.m_iDClassSession != null)
            {
                return this.iDClass_GravarUsuario671(cpf, nome, 0, codigo, senha, barras, rfid, privilegios, null, out gravou);
            }

            return false;
        }

        /// <summary>
        /// Writes one user with an update request and falls back to an add request when the device
        /// says the user does not exist. When templates are given, RemoveTemplates is set so they
        /// replace the stored ones. Any exception is logged and gives false.
        /// </summary>
        public bool iDClass_GravarUsuario(Int64 pis, string nome, Int64 matricula, int codigo, string senha, string barras, uint rfid, int privilegios, string[] templates, out bool gravou)
        {
            gravou = false;
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }
            try
            {
                UserUpdateRequest uur = new UserUpdateRequest();
                uur.Usuario[0].PIS = (UInt64)pis;
                uur.Usuario[0].Nome = nome;
                uur.Usuario[0].Matricula = matricula;
                uur.Usuario[0].Senha = senha;
                uur.Usuario[0].Codigo = (UInt32)codigo;
                uur.Usuario[0].Barras = barras;
                uur.Usuario[0].RfId = rfid;
                uur.Usuario[0].Admin = (privilegios == 1);

                if (templates != null)
                {
                    uur.Usuario[0].RemoveTemplates = true;
                    // For this one firmware version string, more than five templates are left out
                    // of the first request and sent in a second one below; reading VersaoFW may
                    // itself issue a get_about call.
                    if (VersaoFW == "118 - 418" && templates.Length > 5)
                        uur.Usuario[0].Templates = null;
                    else
                        uur.Usuario[0].Templates = templates;
                }
                StatusResult st =
                    RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort);
                this.OnLog(st);
                // The add is tried only when the status text matches exactly; any other failure is
                // returned as it is.
                if (st.Status == "Usuário não encontrado")
                {
                    uur = new UserAddRequest(uur);

                    st = RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort);
                    this.OnLog(st);

                }
                // Precisa gravar template EM SEPARADO para REP 1.18, não aceita mandar tudo de uma vez
                if (VersaoFW == "118 - 418" && templates != null && templates.Length > 5)
                {
                    uur.Usuario[0].Templates = templates;
                    st = RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort);
                    this.OnLog(st);
                }
                // Keeps the local cache in step: an entry with the same PIS is replaced, otherwise
                // the user is appended. This runs only when the device accepted the write.
                if (m_usridClass != null && st != null && st.isOK)
                {
                    bool found = false;
                    for (int i = 0; i < m_usridClass.ListUsers.Length; ++i)
                    {
                        if ((Int64)m_usridClass.ListUsers[i].PIS == pis)
                        {
                            m_usridClass.ListUsers[i] = uur.Usuario[0];
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        m_usridClass.Add(uur.Usuario[0]);
                    }
                }

                return gravou = (st != null && st.isOK);
            }
            catch(Exception e)
            {
                OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
                return gravou = false;
            }
        }

        /// <summary>
        /// Writes a user by CPF together with an optional face image, trying an update first and an
        /// add when the user is not found. User and face results are reported separately: face
        /// errors in the reply mean the user was stored but the face was not, and face_error holds
        /// the first one. Without an image the result follows gravouUsuario; with one, both must
        /// succeed.
        /// </summary>
        public bool iDClassFacial_GravarUsuario(Int64 cpf, string nome, int codigo, string senha, Int64 matricula, uint rfid, int privilegios,
            string image_b64, uint image_timestamp, bool do_match, out string face_error, out bool gravouUsuario, out bool gravouFace)
        {
            face_error = null;
            gravouUsuario = gravouFace = false;
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }
            try
            {
                UserUpdateRequest uur = new UserUpdateRequest();
                uur.Usuario[0].CPF = (UInt64)cpf;
                uur.Usuario[0].Nome = nome;
                uur.Usuario[0].Matricula = matricula;
                uur.Usuario[0].Senha = senha;
                uur.Usuario[0].Codigo = (UInt32)codigo;
                uur.Usuario[0].RfId = rfid;
                uur.Usuario[0].Admin = (privilegios == 1);
                uur.Usuario[0].ImageB64 = image_b64;
                // A timestamp is only sent with an image; without one it is forced to 0.
                uur.Usuario[0].ImageTimestamp = image_b64 == null ? 0 : image_timestamp;
                UserUpdateResult st =
                    RestJSON.SendJson<UserUpdateResult>(m_ip, uur, m_iDClassSession, iDClassPort, true, "do_match=" + (do_match ? "1" : "0"));
                this.OnLog(st);
                if (st.Status == "Usuário não encontrado")
                {
                    uur = new UserAddRequest(uur);

                    st = RestJSON.SendJson<UserUpdateResult>(m_ip, uur, m_iDClassSession, iDClassPort, true);
                    this.OnLog(st);

                }
                if (st.FaceErrors != null && st.FaceErrors.Length > 0)
                {
                    gravouUsuario = true;
                    face_error = st.FaceErrors[0].error;
                }
                else if (st.isOK)
                {
                    gravouUsuario = true;
                    gravouFace = (image_b64 != null);
                }
                // The image is removed before the user object goes into the cache, so the cache
                // holds no image data.
                uur.Usuario[0].ImageB64 = null;
                if (m_usridClass != null && gravouUsuario)
                {
                    bool found = false;
                    for (int i = 0; i < m_usridClass.ListUsers.Length; ++i)
                    {
                        if ((Int64)m_usridClass.ListUsers[i].CPF == cpf)
                        {
                            m_usridClass.ListUsers[i] = uur.Usuario[0];
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        m_usridClass.Add(uur.Usuario[0]);
                    }
                }

                return (image_b64 == null) ? gravouUsuario : gravouUsuario && gravouFace;
            }
            catch (Exception e)
            {
                OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// CPF form of iDClass_GravarUsuario with true as the extra SendJson argument and no
        /// per-firmware template split; the update-then-add sequence and the cache update are the
        /// same.
        /// </summary>
        public bool iDClass_GravarUsuario671(Int64 cpf, string nome, Int64 matricula, int codigo, string senha, string barras, uint rfid, int privilegios, string[] templates, out bool gravou)
        {
            gravou = false;
            if (m_iDClassSession == null)
            {
                OnLog("Não conectado");
                return false;
            }
            try
            {
                UserUpdateRequest uur = new UserUpdateRequest();
                uur.Usuario[0].CPF = (UInt64)cpf;
                uur.Usuario[0].Nome = nome;
                uur.Usuario[0].Matricula = matricula;
                uur.Usuario[0].Senha = senha;
                uur.Usuario[0].Codigo = (UInt32)codigo;
                uur.Usuario[0].Barras = barras;
                uur.Usuario[0].RfId = rfid;
                uur.Usuario[0].Admin = (privilegios == 1);

                if (templates != null)
                {
                    uur.Usuario[0].RemoveTemplates = true;
                    uur.Usuario[0].Templates = templates;

                }
                StatusResult st =
                    RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort, true);
                this.OnLog(st);
                if (st.Status == "Usuário não encontrado")
                {
                    uur = new UserAddRequest(uur);

                    st = RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort, true);
                    this.OnLog(st);

                }
                if (m_usridClass != null && st != null && st.isOK)
                {
                    bool found = false;
                    for (int i = 0; i < m_usridClass.ListUsers.Length; ++i)
                    {
                        if ((Int64)m_usridClass.ListUsers[i].CPF == cpf)
                        {
                            m_usridClass.ListUsers[i] = uur.Usuario[0];
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        m_usridClass.Add(uur.Usuario[0]);
                    }
                }
                
                return gravou = (st != null && st.isOK);
            }
            catch (Exception e)
            {
                OnLog("ERRO: " + e.Message + "\r\n" + e.StackTrace);
                return gravou = false;
            }
        }
        #endregion
        #region Templates (digitais)
        /// <summary>
        /// Sends remove_admins on the REST session or CMD_REMOVE_ADMINS on the socket. On the
        /// socket, true means the exchange finished and ok shows whether the device accepted it; on
        /// REST both follow the reply.
        /// </summary>
        public bool ApagarAdmins(out bool ok)
        {
            ok = false;
            if (!this.m_IsConnected) return false;

            // The header is built before the transport is checked but is used only by the socket
            // branch.
            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_REMOVE_ADMINS;

            if (this.m_iDClassSession != null)
            {
                var st = RestJSON.SendJson<StatusResult>(m_ip, "remove_admins", m_iDClassSession, iDClassPort);
                OnLog(st);
                return ok = (st != null && st.isOK);
            }

            if (!this.Send(ref head, null)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Remoção OK!");
                    ok = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Exclusão de administradores falhou!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }
        /// <summary>
        /// Text-PIS wrapper; text that does not parse returns false.
        /// </summary>
        public bool ApagarTemplatesUsuario_vb6(string pis, out bool apagou)
        {
            apagou = false;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return ApagarTemplatesUsuario(l, out apagou);
        }

        /// <summary>
        /// Deletes all templates of a user. The REST branch sends an update holding only the PIS
        /// and RemoveTemplates. The socket branch sends CMD_DELETE_USER_TEMPLATES with the PIS
        /// split into halves and reports acceptance through apagou.
        /// </summary>
        public bool ApagarTemplatesUsuario(Int64 pis, out bool apagou)
        {
            apagou = false;

            if (!this.m_IsConnected) return false;

            UInt64 pis64 = (UInt64)pis;

            if (this.m_iDClassSession != null)
            {
                UserUpdateRequest uur = new UserUpdateRequest();
                uur.Usuario[0].PIS = pis64;
                uur.Usuario[0].RemoveTemplates = true;
                var st = RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort);
                OnLog(st);
                return apagou = (st != null && st.isOK);
            }

            UInt32 pis_mais_sig = (uint)(pis64 >> 32);
            UInt32 pis_menos_sig = (uint)(pis64 & 0xFFFFFFFF);

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_DELETE_USER_TEMPLATES;
            packet_usr_pis_req req = new packet_usr_pis_req();
            req.pis_mais_sig = pis_mais_sig; req.pis_menos_sig = pis_menos_sig;
            req.hton();


            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Exclusão de digitais OK!");
                    apagou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro inesperado excluindo digitais");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }

        /// <summary>
        /// Text-PIS wrapper over GravarTemplateUsuario.
        /// </summary>
        public bool GravarTemplateUsuario_vb6(string pis, byte[] template_bin, out bool gravou)
        {
            gravou = false;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return GravarTemplateUsuario(l, template_bin, out gravou);
        }

        /// <summary>
        /// Adds one template to a user. The REST branch first confirms the user exists through
        /// LerDadosUsuario, then sends the template converted by TemplateToiDClass in an update
        /// request without RemoveTemplates set. The socket branch copies the template into the
        /// fixed-size field of packet_template and sends CMD_CREATE_UPDATE_TEMPLATE.
        /// </summary>
        public bool GravarTemplateUsuario(Int64 pis, byte[] template_bin, out bool gravou)
        {
            gravou = false;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                string nome, barras; UInt32 rfid; int codigo, privilegios;
                if (this.LerDadosUsuario(pis, out nome, out codigo, out barras, out barras, out rfid, out privilegios))
                {
                    byte[][] templates = { template_bin };
                    UserUpdateRequest uur = new UserUpdateRequest();
                    uur.Usuario[0].PIS = (UInt64)pis;
                    uur.Usuario[0].Templates = new string[templates.Length];
                    for (int t = 0; t < templates.Length; t++)
                    {
                        uur.Usuario[0].Templates[t] = EvmeLin.TemplateToiDClass(templates[t]);
                    }
                    var st = RestJSON.SendJson<StatusResult>(m_ip, uur, m_iDClassSession, iDClassPort);
                    OnLog(st);
                    return gravou = (st != null && st.isOK); 
                }
                return false;
            }

            UInt32 pis_mais_sig = (uint)(pis >> 32);
            UInt32 pis_menos_sig = (uint)(pis & 0xFFFFFFFF);
            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_CREATE_UPDATE_TEMPLATE;
            packet_template req = new packet_template();
            req.pis_mais_sig = pis_mais_sig; req.pis_menos_sig = pis_menos_sig;
            // The template field has a fixed size of TAM_TEMPLATE bytes. Shorter input is
            // zero-padded and longer input is cut.
            req.template = new byte[TAM_TEMPLATE];
            Array.Clear(req.template, 0, TAM_TEMPLATE);
            Int32 len_copia = template_bin.Length;
            if (len_copia > TAM_TEMPLATE)
                len_copia = TAM_TEMPLATE;
            Array.Copy(template_bin, req.template, len_copia);
            req.hton();

            if (!Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Gravação OK!");
                    gravou = true;
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro gravando digital!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }

        public bool GravarTemplateUsuarioStr_vb6(string pis, string template_base64, out bool gravou)
        {
            gravou = false;

            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return GravarTemplateUsuarioStr(l, template_base64, out gravou);
        }

        /// <summary>
        /// Decodes the base64 first; text that is not valid base64 returns false without contacting
        /// the device.
        /// </summary>
        public bool GravarTemplateUsuarioStr(Int64 pis, string template_base64, out bool gravou)
        {
            gravou = false;
            byte[] template_bin;

            try
            {
                template_bin = Convert.FromBase64String(template_base64);
            }
            catch
            {
                return false;
            }

            return GravarTemplateUsuario(pis, template_bin, out gravou);
        }
        /// <summary>
        /// Obtém as digitais extraídas ou importadas após a chamada à função <seealso>
        /// <cref>bool CarregarTemplatesUsuario(Int64 pis, out int num_templates)</cref></seealso>.
        /// </summary>
        [ComVisible(false)]
        [Obsolete("Utilize a função bool LerTemplate(out byte[] template_bin) para ler um template de cada vez, até que retorne false")]
        public string TemplatesValues
        {
            get
            {
                // "?" when nothing is loaded; otherwise every template in base64 followed by a
                // semicolon, including the last one.
                if (m_Templates == null) return "?";

                string ret = "";
                foreach (packet_template t in m_Templates)
                {
                    ret += Convert.ToBase64String(t.template) + ";";
                }

                return ret;
            }
        }
        /// <summary>
        /// Templates loaded by CarregarTemplatesUsuario and consumed by LerTemplate; null when
        /// nothing is loaded.
        /// </summary>
        List<packet_template> m_Templates;
        /// <summary>
        /// Resets the template cursor even when the PIS text fails to parse.
        /// </summary>
        public bool CarregarTemplatesUsuario_vb6(string pis, out int num_templates)
        {
            m_Templates = null;
            m_CurTemplate = 0;

            num_templates = 0;
            Int64 l;
            if (!Int64.TryParse(pis, out l)) return false;

            return CarregarTemplatesUsuario(l, out num_templates);
        }
        /// <summary>
        /// Loads every template of one user into m_Templates for LerTemplate. On the REST session
        /// the cached user is used when it already holds templates, otherwise the user is fetched
        /// with Templates set; a user with no templates leaves m_Templates null and num_templates 0
        /// but still returns true. On the socket each reply holds one packet_template, until an
        /// empty reply.
        /// </summary>
        public bool CarregarTemplatesUsuario(Int64 pis, out int num_templates)
        {
            m_Templates = null;
            m_CurTemplate = 0;
            num_templates = 0;
            if (!this.m_IsConnected) return false;

            UInt64 pis64 = (UInt64)pis;
            UInt32 pis_mais_sig = (uint)(pis64 >> 32);
            UInt32 pis_menos_sig = (uint)(pis64 & 0xFFFFFFFF);

            
            if (this.m_iDClassSession != null)
            {
                User usrTemplate = null;
                if (m_usridClass != null && m_usridClass.ListUsers != null)
                {
                    usrTemplate = m_usridClass.ListUsers.FirstOrDefault(u => (Int64)u.PIS == pis);
                }
                if (usrTemplate == null || usrTemplate.Templates == null)
                {
                    UserRequest userIndexes = new UserRequest { ListPIS = new UInt64[] { pis64 }, Templates = true };
                    var res = (UserResult)RestJSON.SendJson(m_ip, userIndexes, typeof(UserResult), m_iDClassSession, iDClassPort);

                    OnLog(res);
                    if (res == null || !res.isOK || res.ListUsers == null || res.ListUsers.Length != 1) return false;

                    usrTemplate = res.ListUsers[0];
                }
                m_Templates = null;
                // Each base64 template is decoded into a packet_template tagged with the PIS
                // halves, the same shape the socket path produces.
                if (usrTemplate.Templates != null && usrTemplate.Templates.Length > 0)
                {
                    num_templates = usrTemplate.Templates.Length;
                    m_Templates = new List<packet_template>();
                    for (int t = 0; t < num_templates; ++t)
                    {
                        packet_template template = new packet_template();

                        template.pis_mais_sig = pis_mais_sig;
                        template.pis_menos_sig = pis_menos_sig;
                        template.template = Convert.FromBase64String(usrTemplate.Templates[t]);
                        m_Templates.Add(template);
                    }
                }
                return true;
            }

            m_Templates = new List<packet_template>();

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_GET_USR_TEMPLATE;
            packet_usr_pis_req param = new packet_usr_pis_req();
            param.pis_mais_sig = pis_mais_sig; param.pis_menos_sig = pis_menos_sig;
            param.hton();

            if (!this.Send(ref head, param)) return false;

            int l_num_templates = 0;

            while (true)
            {
                byte[] data_recv;

                if (!this.Receive(ref head, out data_recv))
                {
                    m_Templates = null;
                    m_CurTemplate = 0;
                    return false;
                }

                if (data_recv == null)
                {
                    if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                    {
                        this.OnLog("REP não está ocioso!");
                        m_Templates = null;
                        m_CurTemplate = 0;
                        return false;
                    }
                    else //acabou
                    {
                        break;
                    }
                }

                int TemplateSize = Marshal.SizeOf(typeof(packet_template));
                // Each socket reply must be exactly one packet_template; any other length discards
                // every template received.
                if (data_recv.Length != TemplateSize)
                {
                    m_Templates = null;
                    m_CurTemplate = 0;
                    OnLog(String.Format("Numero invalido de bytes recebido, esperava {0}, recebeu {1}", TemplateSize, data_recv.Length));
                    return false;
                }

                packet_template t = (packet_template)ReadStruct(data_recv, typeof(packet_template));
                t.ntoh();
                m_Templates.Add(t);
                l_num_templates++;
            }

            if (l_num_templates == 0)
                this.OnLog("Nenhum usuário no REP!");

            num_templates = l_num_templates;

            return true;
        }

        /// <summary>
        /// Index of the next template LerTemplate returns; reset by each load and when the list is
        /// used up.
        /// </summary>
        int m_CurTemplate = 0;
        /// <summary>
        /// Lê um template extraído ou importado após a chamada à <seealso cref="CarregarTemplatesUsuario(long, out int)"/>. Retorna false se
        /// não houver mais dados para ler!
        /// </summary>
        public bool LerTemplate(out byte[] template_bin)
        {
            template_bin = null;

            // Reaching the end also drops the list, so a second pass needs another
            // CarregarTemplatesUsuario.
            if (m_Templates == null || m_CurTemplate >= m_Templates.Count)
            {
                m_Templates = null;
                m_CurTemplate = 0;
                return false;
            }
            else
            {
                template_bin = m_Templates[m_CurTemplate].template;
                m_CurTemplate++;
            }

            return true;
        }

        /// <summary>
        /// Base64 form of LerTemplate.
        /// </summary>
        public bool LerTemplateStr(out string template_base64)
        {
            byte[] template_bin;
            // A null template entry also gives false here, although LerTemplate has already moved
            // past it.
            if ( LerTemplate(out template_bin) && template_bin != null)
            {
                template_base64 = Convert.ToBase64String(template_bin);
                return true;
            }

            template_base64 = null;
            return false;
        }

        /// <summary>
        /// Builds a template from raw image bytes of the given width and height. On the REST
        /// session one RequestTemplate call does it and the method returns true whatever that
        /// gives. On the socket it is a three-step exchange: a begin packet with the dimensions,
        /// the image streamed in data packets, then one reply with the template or an error record.
        /// On the socket, true means the exchange finished; template_bin stays null unless
        /// extraction succeeded.
        /// </summary>
        public bool ExtractTemplate(byte[] bytes, int width, int height, out byte[] template_bin)
        {
            template_bin = null;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                template_bin = RestJSON.RequestTemplate(m_ip, bytes, width, height, m_iDClassSession);
                return true;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_EXTRACT_TMPL_BEGIN;
            packet_extr_tmpl_beg req = new packet_extr_tmpl_beg();
            req.width = (UInt16)width;
            req.height = (UInt16)height;
            req.hton();
            if (!this.Send(ref head, req)) return false;

            byte[] data;

            if (!this.Receive(ref head, out data))
            {
                this.OnLog("Receive falhou (1)!");
                return false;
            }

            if (data == null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    // Images are sent in chunks of 8192 bytes; 20000 bytes go as 8192, 8192 and
                    // 3616.
                    int num_bytes = 8 * 1024;
                    int bytes_left = bytes.Length;
                    int offset = 0;

                    while (bytes_left > 0)
                    {
                        // head still holds the begin reply's command here, so it is set to the
                        // data command before every chunk.
                        head.cmd = (int)Commands.CMD_EXTRACT_TMPL_DATA;

                        if (bytes_left < num_bytes)
                        {
                            num_bytes = bytes_left;
                        }

                        head.len = (UInt16)num_bytes;

                        byte[] mybytes = new byte[num_bytes];
                        System.Array.Copy(bytes, offset, mybytes, 0, num_bytes);

                        if (!this.Send(ref head, mybytes))
                        {
                            this.OnLog("Erro @Send!");
                            return false;
                        }

                        offset += num_bytes;
                        bytes_left -= num_bytes;
                    }

                    if (!this.Receive(ref head, out data))
                    {
                        this.OnLog("Receive falhou (2)!");
                        return false;
                    }

                    if (data != null)
                    {
                        if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                        {
                            /* Extraiu OK! */
                            template_bin = data;
                        }
                        else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                        {
                            this.OnLog("REP não está ocioso (2)!");
                        }
                        else
                        {
                            object R = null;
                            // An error reply is decoded as packet_result only when its size
                            // matches exactly; otherwise only a generic message is logged.
                            if (data.Length == Marshal.SizeOf(typeof(packet_result)))
                                R = ReadStruct(data, typeof(packet_result));

                            if (R != null)
                            {
                                packet_result res = (packet_result)R;
                                res.ntoh();
                                this.OnLog("Falhou! res1=" + res.result1 + "; res2=" + res.result2);
                            }
                            else
                            {
                                this.OnLog("Erro! Não recebeu dados esperados do erro!");
                            }
                        }
                    }
                    else
                    {
                        this.OnLog("Esperava dados @etapa 2, não recebeu nada!");
                    }
                }
                else if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso (1)!");
                }
                else
                {
                    this.OnLog("Erro inesperado extraindo template!");
                }
            }
            else
            {
                this.OnLog("Recebeu dados, mas esperava resposta vazia!");
            }

            return true;
        }

        /// <summary>
        /// Merges three templates into one. The REST session sends them as base64 and decodes the
        /// merged template. The socket path needs each template to be at most 1300 bytes, copies
        /// them into three zero-filled 1300-byte fields and expects the merged template back as
        /// payload; no payload means the templates did not match or the device was busy. On the
        /// socket, true means the exchange finished, and resultado_bin stays null unless the merge
        /// succeeded.
        /// </summary>
        public bool JoinTemplates(byte[] template1_bin, byte[] template2_bin, byte[] template3_bin, out byte[] resultado_bin)
        {
            resultado_bin = null;

            if (!this.m_IsConnected) return false;

            if (this.m_iDClassSession != null)
            {
                var merge = new TemplateMergeRequest();
                merge.Templates = new string[3] { Convert.ToBase64String(template1_bin), Convert.ToBase64String(template2_bin), Convert.ToBase64String(template3_bin) };
                var json = RestJSON.SendJson<TemplateMergeResult>(m_ip, merge, m_iDClassSession, iDClassPort);
                OnLog(json);
                if (json != null && json.isOK)
                {
                    resultado_bin = System.Convert.FromBase64String(json.Template);
                    return true;
                }
                return false;
            }

            if (template1_bin.Length > 1300 || template2_bin.Length > 1300 || template3_bin.Length > 1300)
            {
                this.OnLog("Templates com tamanho inválido (> 1300 Bytes)!");
                return false;
            }

            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_JOIN_TEMPLATES;
            packet_extr_tmpl_join req = new packet_extr_tmpl_join();
            req.tmpl1 = new byte[1300];
            req.tmpl2 = new byte[1300];
            req.tmpl3 = new byte[1300];
            System.Array.Copy(template1_bin, req.tmpl1, template1_bin.Length);
            System.Array.Copy(template2_bin, req.tmpl2, template2_bin.Length);
            System.Array.Copy(template3_bin, req.tmpl3, template3_bin.Length);

            if (!this.Send(ref head, req)) return false;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data != null)
            {
                if ((head.cmd & (int)Commands.CMD_GOOD_INPUT) != 0)
                {
                    this.OnLog("Join OK!");
                    resultado_bin = data;
                }
                else
                {
                    this.OnLog("Erro inesperado gravando digitais, não recebeu indicador de OK!");
                }
            }
            else
            {
                if ((head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
                {
                    this.OnLog("REP não está ocioso!");
                }
                else
                {
                    this.OnLog("Erro mesclando digitais, não recebeu dados. Digitais não conferem.");
                }
            }

            return true;
        }
        #endregion
        #region Outras funções
        /// <summary>
        /// Flattens a bitmap into one byte per pixel, row by row from the top, taking the green
        /// component of each pixel, so a W by H image yields W*H bytes.
        /// </summary>
        public static byte[] GetBytes(System.Drawing.Bitmap digital)
        {
            List<byte> Ret = new List<byte>();

            for (int y = 0; y < digital.Height; y++)
            {
                for (int x = 0; x < digital.Width; x++)
                {
                    Ret.Add(digital.GetPixel(x, y).G);
                }
            }

            return Ret.ToArray();
        }
        /// <summary>
        /// Accepts only arrays longer than 10 bytes whose first five bytes match a fixed ASCII
        /// signature.
        /// </summary>
        public static bool TemplateIsValid(byte[] templ)
        {
            return templ.Length > 10 &&
                templ[0] == 'I' && templ[1] == 'C' && templ[2] == 'R' && templ[3] == 'S' && templ[4] == '2';
        }

        /// <summary>
        /// Reads bytes 6 to 9 as a big-endian 32-bit size; the bytes 0, 0, 2, 16 give 2*256 + 16 =
        /// 528. The array must be at least 10 bytes long.
        /// </summary>
        public static int TemplateSize(byte[] templ)
        {
            return (templ[9]) | (templ[8] << 8) | (templ[7] << 16) | (templ[6] << 24);
        }

        /// <summary>
        /// Signature check plus size check: the encoded size must equal expectedSize when that is
        /// positive, and otherwise be at most count * 1300, so with count 3 anything up to 3900
        /// passes.
        /// </summary>
        public static bool TemplateIsValid(byte[] templ, int count, int expectedSize = 0)
        {
            if (!EvmeLin.TemplateIsValid(templ)) return false;

            int size = EvmeLin.TemplateSize(templ);

            if (expectedSize > 0)
            {
                if (size != expectedSize)
                    return false;
            }
            else if (size > count * 1300)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the signature check fails; otherwise keeps the first TemplateSize
        /// bytes, drops anything after them and base64-encodes them for the REST requests.
        /// </summary>
        public static string TemplateToiDClass(byte[] btTemplate)
        {
            if (!EvmeLin.TemplateIsValid(btTemplate)) return null;
            int size = EvmeLin.TemplateSize(btTemplate);
            byte[] content = new byte[size];
            Array.Copy(btTemplate, content, size);
            return Convert.ToBase64String(content);
        }

        #endregion
        #region Configurações iDClass Web

        /// <summary>
        /// Login used by Conectar on the REST session; the constructor copies it from
        /// iDClassLoginDefault, and iDClassPassword and iDClassPort are seeded the same way.
        /// </summary>
        public string iDClassLogin { get; set; }
        public string iDClassPassword { get; set; }
        public int iDClassPort { get; set; }

        /// <summary>
        /// Port given to each new instance; 443 unless configuration overrides it.
        /// </summary>
        public static int iDClassPortDefault;
        /// <summary>
        /// When positive, Conectar replaces both the requested port and iDClassPort with this value
        /// before choosing a transport, so every connection takes the REST path on that port.
        /// </summary>
        public static int iDClassPortRewrite;

        /// <summary>
        /// Default credentials; configuration may replace them, and otherwise they keep the
        /// built-in fallback of the static constructor.
        /// </summary>
        public static string iDClassLoginDefault;
        public static string iDClassPasswordDefault;

        #endregion
        #region Timeouts iDX

        /// <summary>
        /// 2 segundos por padrão
        /// </summary>
        public static int DefaultConnectTimeout { get; set; }
        /// <summary>
        /// 10 segundos por padrão
        /// </summary>
        public static int DefaultReceiveTimeout { get; set; }
        /// <summary>
        /// 2 segundos por padrão
        /// </summary>
        public static int DefaultSendTimeout { get; set; }
        /// <summary>
        /// 2 segundos por padrão
        /// </summary>
        public int ConnectTimeout { get; set; }
        /// <summary>
        /// 10 segundos por padrão
        /// </summary>
        public int ReceiveTimeout { get; set; }
        /// <summary>
        /// 2 segundos por padrão
        /// </summary>
        public int SendTimeout { get; set; }
        #endregion
        #region eventos de log
        /// <summary>
        /// Signature of Log subscribers; each one receives the text passed to OnLog.
        /// </summary>
        public delegate void LogEventHandler(string txt);

        /// <summary>
        /// Raised synchronously by OnLog on the calling thread, so a subscriber that throws makes
        /// the device call that logged throw too.
        /// </summary>
        public event LogEventHandler Log;

        #endregion
        #region funcoes publicas
        public string IP { get { return this.m_ip; } }
        public string iDClassSession { get { return this.m_iDClassSession; } }

        /// <summary>
        /// Sets the built-in defaults (timeouts in milliseconds, port 443), then overrides them
        /// from configuration. If a file named after the assembly plus .config exists beside it,
        /// values are read from its applicationSettings section by setting name; otherwise the
        /// process appSettings are used. In both branches a missing entry keeps the default;
        /// Util.GetInt converts the numeric values.
        /// </summary>
        static EvmeLin()
        {
            DefaultConnectTimeout = 2000;
            DefaultReceiveTimeout = 10000;
            DefaultSendTimeout = 2000;
            iDClassPortDefault = 443;
            iDClassLoginDefault = "admin";
            iDClassPasswordDefault = "admin";
            iDClassPortRewrite = 0;

            string configFile = typeof(EvmeLin).Assembly.Location + ".config";
            if (File.Exists(configFile))
            {
                XmlDocument doc = new XmlDocument();
                // No XmlResolver is set, so references to external resources in the file are not
                // fetched while it is loaded.
                doc.XmlResolver = null;
                doc.Load(configFile);
                XmlNode settings = doc.DocumentElement.SelectSingleNode("applicationSettings/Briledex.Properties.Settings");
                if (settings != null)
                {
                    XmlNode node = settings.SelectSingleNode("setting[@name='idx_timeoutconnect']");
                    if (node != null)
                        DefaultConnectTimeout = Util.GetInt(node.InnerText);

                    node = settings.SelectSingleNode("setting[@name='idx_timeoutreceive']");
                    if (node != null)
                        DefaultReceiveTimeout = Util.GetInt(node.InnerText);

                    node = settings.SelectSingleNode("setting[@name='idx_timeoutsend']");
                    if (node != null)
                        DefaultSendTimeout = Util.GetInt(node.InnerText);

                    node = settings.SelectSingleNode("setting[@name='idclass_port']");
                    if (node != null)
                        iDClassPortDefault = Util.GetInt(node.InnerText);

                    node = settings.SelectSingleNode("setting[@name='idclass_rewriteport']");
                    if (node != null)
                        iDClassPortRewrite = Util.GetInt(node.InnerText);

                    node = settings.SelectSingleNode("setting[@name='idclass_login']");
                    if (node != null)
                        iDClassLoginDefault = node.InnerText;

                    node = settings.SelectSingleNode("setting[@name='idclass_password']");
                    if (node != null)
                        iDClassPasswordDefault = node.InnerText;
                }
            }
            else
            {
                string value = ConfigurationManager.AppSettings["idx_timeoutconnect"];
                if (value != null)
                    DefaultConnectTimeout = Util.GetInt(value);

                value = ConfigurationManager.AppSettings["idx_timeoutreceive"];
                if (value != null)
                    DefaultReceiveTimeout = Util.GetInt(value);

                value = ConfigurationManager.AppSettings["idx_timeoutsend"];
                if (value != null)
                    DefaultSendTimeout = Util.GetInt(value);

                value = ConfigurationManager.AppSettings["idclass_port"];
                if (value != null)
                    iDClassPortDefault = Util.GetInt(value);

                value = ConfigurationManager.AppSettings["idclass_rewriteport"];
                if (value != null)
                    iDClassPortRewrite = Util.GetInt(value);

                iDClassLoginDefault = ConfigurationManager.AppSettings["idclass_login"] ?? "admin";
                iDClassPasswordDefault = ConfigurationManager.AppSettings["idclass_password"] ?? "admin";
            }
        }
        
        /// <summary>
        /// Text of the latest OnLog call; starts empty, not null.
        /// </summary>
        private string m_lastLog = "";
        /// <summary>
        /// Lazy on the REST session: the "?" placeholder set by iDClass_Conectar triggers one
        /// get_about call through iDClass_Sobre. The socket path sets the version during
        /// Authenticate instead.
        /// </summary>
        public string VersaoFW
        {
            get
            {
                if (m_iDClassSession != null && m_Versao == "?")
                {
                    iDClass_Sobre();
                }
                return m_Versao;
            }
        }
        public string Serial
        {
            get
            {
                if (m_iDClassSession != null && m_Serial == "?")
                {
                    iDClass_Sobre();
                }
                return m_Serial;
            }
        }
        /// <summary>
        /// Tests m_Versao for the placeholder because iDClass_Sobre fills model and version
        /// together.
        /// </summary>
        public string Modelo
        {
            get
            {
                if (m_iDClassSession != null && m_Versao == "?")
                {
                    iDClass_Sobre();
                }
                return m_Modelo;
            }
        }
        /// <summary>
        /// null until fetched; on the REST session the first read calls iDClass_Sobre, while on the
        /// socket nothing sets it.
        /// </summary>
        public bool? IsFacial
        {
            get
            {
                if (m_iDClassSession != null && m_IsFacial == null)
                {
                    iDClass_Sobre();
                }
                return m_IsFacial;
            }
        }
        public EvmeLin()
        {
            this.iDClassPort = iDClassPortDefault;
            this.ConnectTimeout = EvmeLin.DefaultConnectTimeout;
            this.ReceiveTimeout = EvmeLin.DefaultReceiveTimeout;
            this.SendTimeout = EvmeLin.DefaultSendTimeout;
            this.iDClassLogin = iDClassLoginDefault;
            this.iDClassPassword = iDClassPasswordDefault;
            
        }

        /// <summary>
        /// Changes only this instance's port; a positive iDClassPortRewrite still replaces it in
        /// Conectar.
        /// </summary>
        public void iDClass_ConfigurePort(int port)
        {
            this.iDClassPort = port;
        }

        /// <summary>
        /// True as soon as a REST session string is held, without contacting the device; otherwise
        /// it reflects Socket.Connected, which reports the state as of the last socket operation.
        /// </summary>
        public bool m_IsConnected
        {
            get
            {
                if (this.m_iDClassSession != null)
                    return true;
                if (m_Socket == null)
                    return false;
                return m_Socket.Connected;
            }
        }

        /// <summary>
        /// Joins model and version with a space, reading the fields directly, so on the REST
        /// session the version may still be the "?" placeholder.
        /// </summary>
        public bool GetModeloVersao(out string modelo)
        {
            modelo = "";
            if (this.m_IsConnected)
            {
                modelo = this.m_Modelo + " " + this.m_Versao;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the passcode as text; non-numeric or negative text returns ErroOutro without
        /// connecting.
        /// </summary>
        public ErrosRep Conectar_vb6(string ip, int port, string passcode = "0")
        {
            m_Usuarios = null;
            m_CurUsuario = 0;
            m_Templates = null;
            m_CurTemplate = 0;

            uint n;
            if (!UInt32.TryParse(passcode, out n))
                return ErrosRep.ErroOutro;
            return this.Conectar(ip, port, n);
        }

        /// <summary>
        /// Logs in with a ConnectRequest and keeps the returned session string, which from then on
        /// selects the REST branch almost everywhere. The model is set to a fixed name, and version
        /// and serial to the "?" placeholders that the lazy properties resolve. A reply without
        /// isOK gives ErroAutenticacao and any exception ErroConexao.
        /// </summary>
        public ErrosRep iDClass_Conectar(string ip, string cLogin, string cSenha, int port = 443)
        {
            ConnectRequest connectReq = new ConnectRequest { Login = cLogin, Password = cSenha };

            try
            {
                // m_ip is assigned inside the call, so it holds the given address even when login
                // fails.
                var resp = RestJSON.SendJson<ConnectResult>(m_ip = ip, connectReq, "", port);
                OnLog(resp);
                if (resp != null && resp.isOK)
                {
                    this.m_Modelo = "iDClass"; this.m_Versao = "?"; this.m_Serial = "?";
                    this.m_iDClassSession = resp.Session;
                    return ErrosRep.OK;
                }
                else
                {
                    return ErrosRep.ErroAutenticacao;
                }
            }
            catch (Exception)
            {
                return ErrosRep.ErroConexao;
            }
        }

        /// <summary>
        /// Clears all caches, then returns OK at once if a session or connected socket already
        /// exists, without comparing ip with the current address. Otherwise the port picks the
        /// transport: a port equal to iDClassPort, after any rewrite, goes to iDClass_Conectar with
        /// an https URL; any other port opens a TCP socket within ConnectTimeout and runs the
        /// binary Authenticate handshake.
        /// </summary>
        public ErrosRep Conectar(string ip, int port, UInt32 passcode = 0)
        {
            m_Usuarios = null;
            m_CurUsuario = 0;
            m_Templates = null;
            m_CurTemplate = 0;
            m_AfdValendo = false;
            m_AfdBuf = null;
            if (this.m_IsConnected) return ErrosRep.OK;

            // For the REST port the address must split into four parts on dots or commas; other
            // input throws before m_ip is changed.
            if (port == iDClassPort && ip.Replace(",", ".").Split('.').Length != 4)
                throw new Exception("IP invalido: " + ip);
            m_ip = ip;

            if (iDClassPortRewrite > 0)
            {
                port = iDClassPort = iDClassPortRewrite;
            }

            try
            {
                if (port == iDClassPort)
                {
                    if (port == iDClassPort && port != 443)
                    {
                        m_ip = "https://" + m_ip + ":" + port;
                        this.OnLog("Conectando iDClass: " + m_ip);
                    }
                    else
                    {
                        m_ip = "https://" + m_ip;
                        this.OnLog("Conectando iDClass: " + m_ip);
                    }

                    return this.iDClass_Conectar(m_ip, iDClassLogin, iDClassPassword, port);
                }

                this.OnLog("Conectando iDX" + m_ip + ":" + port);
                // Nagle's algorithm is turned off so small request packets are sent at once; the
                // send and receive timeouts come from this instance's properties.
                m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_Socket.NoDelay = true;
                m_Socket.ReceiveTimeout = this.ReceiveTimeout;
                m_Socket.SendTimeout = this.SendTimeout;
                this.OnLog("Socket criado OK");

                this.OnLog("Tentando conectar..." + m_ip + " " + port);
                // BeginConnect plus a bounded wait gives a connect timeout; when it expires the
                // socket is closed and ErroConexao returned.
                if (!m_Socket.BeginConnect(m_ip, port, null, null).AsyncWaitHandle.WaitOne(ConnectTimeout, true))
                {
                    this.OnLog("Tentativa de conexão falhou!");
                    m_Socket.Close();
                    m_Socket = null;
                    return ErrosRep.ErroConexao;
                }
                this.OnLog("Conexão estabelecida!");

                ErrosRep erroAut = Authenticate(passcode);
                if (erroAut != ErrosRep.OK)
                {
                    Desconectar();
                    if (erroAut == ErrosRep.ErroNaoOcioso)
                        return ErrosRep.ErroNaoOcioso;
                    return ErrosRep.ErroAutenticacao;
                }
                return ErrosRep.OK;
            }
            catch (Exception ex)
            {
                this.OnLog("Erro: " + ex.ToString());
                // The socket of a failed attempt is closed, so the next Conectar does not replace
                // it while it is still open.
                if (m_Socket != null) { m_Socket.Close(); m_Socket = null; }
            }

            return ErrosRep.ErroOutro;
        }

        /// <summary>
        /// Clears the user and template caches and tears down whichever transport is active. A REST
        /// session is dropped locally before logout is sent, so the instance is disconnected even
        /// when logout fails, and the reply is ignored. The socket path sends CMD_EXIT and always
        /// closes the socket. The AFD fields are left as they are.
        /// </summary>
        public void Desconectar()
        {
            m_Usuarios = null;
            m_CurUsuario = 0;
            m_Templates = null;
            m_CurTemplate = 0;
            if (!this.m_IsConnected)
            {
                m_iDClassSession = null;
                return;
            }

            this.OnLog("Desconectando (" + m_iDClassSession + ")!");
            if (this.m_iDClassSession != null)
            {
                try
                {
                    LogoutRequest lo = new LogoutRequest();
                    lo.Session = m_iDClassSession;
                    m_iDClassSession = null;
                    // The logout goes to port 443 with an empty session argument; the session
                    // itself travels inside LogoutRequest.
                    RestJSON.SendJson(m_ip, lo, typeof(string), "", 443);
                }
                catch (Exception)
                {
                }
                return;
            }

            try
            {
                packet_head head = new packet_head();
                head.cmd = (int)Commands.CMD_EXIT;

                this.Send(ref head, null);
            }
            catch (Exception ex)
            {
                this.OnLog("Erro: " + ex.ToString());
            }
            finally
            {
                try { m_Socket.Close(); }
                catch { }
                m_Socket = null;
            }
        }

        #endregion
        #region funcoes internas
        /// <summary>
        /// First exchange on a new socket: sends CMD_START with COMM_AUTH_MAGIC, COMM_PC_VER and
        /// the passcode and expects one packet_auth_resp. A busy device gives ErroNaoOcioso, a
        /// missing or wrongly sized reply ErroOutro. The rep_ver of the reply selects the model and
        /// version strings. After a reply has been read, each failure disconnects before returning.
        /// </summary>
        private ErrosRep Authenticate(UInt32 passcode)
        {
            packet_head head = new packet_head();
            head.cmd = (int)Commands.CMD_START;
            packet_auth_req req = new packet_auth_req();
            req.magic = COMM_AUTH_MAGIC; req.pc_ver = COMM_PC_VER; req.passcode = passcode;
            req.hton();
            if (!this.Send(ref head, req))
            {
                this.OnLog("Erro enviando pacote para autenticacao");
                return ErrosRep.ErroOutro;
            }
            byte[] data;
            if (!this.Receive(ref head, out data))
            {
                this.OnLog("Erro recebendo resposta da autenticacao");
                return ErrosRep.ErroOutro;
            }

            if (data == null && (head.cmd & (int)Commands.CMD_REP_NOT_IDLE) != 0)
            {
                this.OnLog("REP não está ocioso!");
                Desconectar();
                return ErrosRep.ErroNaoOcioso;
            }

            if (data == null || data.Length != Marshal.SizeOf(typeof(packet_auth_resp)))
            {
                this.OnLog("Não recebeu resposta de autenticação esperada!");
                Desconectar();
                return ErrosRep.ErroOutro;
            }
            packet_auth_resp resp = (packet_auth_resp)ReadStruct(data, typeof(packet_auth_resp));
            resp.ntoh();
            this.OnLog("Autenticado com REP, versão do REP: " + resp.rep_ver);


            // Only the five rep_ver values listed below are accepted, each mapped to fixed model
            // and version strings; any other value disconnects and fails.
            if (resp.rep_ver == 1)
            {
                m_Modelo = "iDX Mult"; m_Versao = "1.8";
            }
            else if (resp.rep_ver == 2)
            {
                m_Modelo = "iDX Mult"; m_Versao = "1.18";
            }
            else if (resp.rep_ver == 257)
            {
                m_Modelo = "iDX Bio"; m_Versao = "1.8";
            }
            else if (resp.rep_ver == 258)
            {
                m_Modelo = "iDX Bio"; m_Versao = "1.18";
            }
            else if (resp.rep_ver == 513)
            {
                m_Modelo = "iDX Card"; m_Versao = "1.8";
            }
            else
            {
                Desconectar();
                return ErrosRep.ErroOutro;
            }

            return ErrosRep.OK;
        }
        #endregion
        #region funções de log
        /// <summary>
        /// Hands back the last logged text; it returns true unless a null string was logged.
        /// </summary>
        public bool GetLastLog(out string log)
        {
            log = "";

            if (m_lastLog != null)
            {
                log = m_lastLog;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same text as GetLastLog, with an empty string instead of a false result.
        /// </summary>
        public string LastLog()
        {
            string s;
            if (GetLastLog(out s))
                return s;
            return "";
        }

        /// <summary>
        /// Central log sink: stores the text for GetLastLog and raises Log when there is a
        /// subscriber.
        /// </summary>
        private void OnLog(string txt)
        {
            this.m_lastLog = txt;
            if (Log != null)
                Log(txt);
        }

        /// <summary>
        /// Logs a REST reply as its code, status and the current session in parentheses; a null
        /// reply is logged as "Sem Retorno".
        /// </summary>
        private void OnLog(StatusResult st)
        {
            if (st == null)
            {
                this.OnLog("Sem Retorno");
            }
            else
            {
                this.OnLog(st.Codigo + ": " + st.Status + " (" + m_iDClassSession + ")");
            }
        }
        #endregion
        #region funcoes de acesso

        /// <summary>
        /// Frames and writes one packet: the header alone when data is null, otherwise header then
        /// payload, where a byte[] is sent as it is and any other object is serialised with
        /// RawSerialize. head.len is set from the payload and head is put into wire order for
        /// serialisation. Writes loop until every byte is out; a count of 0 or less closes and
        /// nulls the socket and returns false.
        /// </summary>
        private bool Send(ref packet_head head, object data)
        {
            byte[] finalbytes = null;

            if (data == null)
            {
                head.len = 0; head.hton();
                finalbytes = ProtoPackets.RawSerialize(head);
            }
            else
            {
                byte[] databytes;
                if (data is byte[])
                {
                    databytes = (byte[])data;
                }
                else
                    databytes = ProtoPackets.RawSerialize(data);

                head.len = (UInt16)databytes.Length;
                head.hton();
                byte[] headbytes = ProtoPackets.RawSerialize(head);

                finalbytes = new byte[headbytes.Length + databytes.Length];
                headbytes.CopyTo(finalbytes, 0);
                databytes.CopyTo(finalbytes, headbytes.Length);
            }

            // Restores host order so callers that reuse head after Send, such as ExtractTemplate,
            // see readable fields.
            head.ntoh();

            int offset = 0;
            while (offset < finalbytes.Length)
            {
                int r = m_Socket.Send(finalbytes, offset, finalbytes.Length - offset, SocketFlags.None);
                if (r > 0)
                {
                    offset += r;
                }
                else
                {
                    this.OnLog("Erro em Send: " + r);
                    m_Socket.Close();
                    m_Socket = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one fixed-size header, converts it to host order and, when head.len is positive,
        /// reads exactly that many payload bytes. A zero-length payload leaves data null, which
        /// callers treat as an acknowledgement whose status is in head.cmd.
        /// </summary>
        private bool Receive(ref packet_head head, out byte[] data)
        {
            data = null;

            byte[] head_raw;
            if (!Receive(Marshal.SizeOf(head), out head_raw))
                return false;

            head = (packet_head)ReadStruct(head_raw, typeof(packet_head));
            head.ntoh();

            if (head.len > 0)
            {
                if (!Receive(head.len, out data))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Typed form: a payload must have exactly the marshalled size of type, or the call fails;
        /// a null payload returns true with resp null so callers can inspect head.cmd.
        /// </summary>
        private bool Receive(ref packet_head head, out object resp, Type type)
        {
            resp = null;

            byte[] data;
            if (!this.Receive(ref head, out data))
                return false;

            if (data != null && type != null)
            {
                if (data.Length == Marshal.SizeOf(type))
                {
                    resp = ReadStruct(data, type);
                }
                else
                {
                    this.OnLog(String.Format("Esperava pacote de tamanho {0}, recebeu {1}", Marshal.SizeOf(type), head.len));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Blocks until size bytes have arrived; if ReceiveTimeout expires first, Socket.Receive
        /// throws. A count of 0 means the peer closed the connection; 0 or less closes and nulls
        /// the socket, which makes m_IsConnected false.
        /// </summary>
        private bool Receive(int size, out byte[] data)
        {
            data = new byte[size];
            int offset = 0;
            while (offset < size)
            {
                int r = m_Socket.Receive(data, offset, size - offset, SocketFlags.None);
                if (r > 0)
                {
                    offset += r;
                }
                else
                {
                    if (r == 0)
                    {
                        this.OnLog("Conexao foi derrubada no REP");
                    }
                    else
                    {
                        this.OnLog("Erro em Receive: " + r);
                    }
                    m_Socket.Close();
                    m_Socket = null;
                    return false;
                }
            }
            return true;
        }
        #endregion


        /// <summary>
        /// Device address in the form the active transport uses: a bare host for the socket, an
        /// https URL for the REST session.
        /// </summary>
        string m_ip;
        /// <summary>
        /// Open only for the binary transport; Send and Receive close and null it after a failed
        /// write or read.
        /// </summary>
        private Socket m_Socket;
        /// <summary>
        /// Version text; "?" on the REST session until iDClass_Sobre fills it.
        /// </summary>
        private string m_Versao;
        private bool? m_IsFacial;
        private string m_Modelo;
        private string m_Serial;
        /// <summary>
        /// A non-null value selects the REST branch in almost every method; Desconectar clears it.
        /// </summary>
        private string m_iDClassSession;

        /// <summary>
        /// User records from the socket transport, walked by LerUsuario with m_CurUsuario.
        /// </summary>
        private List<packet_usr_info> m_Usuarios;
        /// <summary>
        /// User pages from the REST session, also used as a lookup cache and kept in step by the
        /// user write and delete methods.
        /// </summary>
        private UserResult m_usridClass;
        private bool m_hasTemplateidClass = false;

        #region AFD
        /// <summary>
        /// True while m_AfdBuf holds sectors from a successful socket BuscarAFD; any read error in
        /// LerAFD clears it.
        /// </summary>
        bool m_AfdValendo = false;
        /// <summary>
        /// Sectors still on the device after the last fetch; LerAFD lowers it on each refill.
        /// </summary>
        int m_AfdSetoresRestantes;
        /// <summary>
        /// First sector not yet fetched into m_AfdBuf.
        /// </summary>
        uint m_AfdSetorAtual;
        /// <summary>
        /// Index in m_AfdBuf where the next line starts; set to 0 after each refill.
        /// </summary>
        int m_AfdOffsetAtual;
        byte[] m_AfdBuf = null;
        /// <summary>
        /// Current REST batch of AFD lines; countAFD is the index of the next line LerAFD returns.
        /// </summary>
        string[] loadAFD;
        int countAFD;

        #endregion
    }
}
