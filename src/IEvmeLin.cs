/*
 * Declares the COM interface to EvmeLin. A session opens with Conectar, Conectar_vb6 or
 * iDClass_Conectar, each of which returns an ErrosRep code, and it closes with Desconectar. Most
 * members return a bool for whether the call worked and give their results through out parameters,
 * and many write calls also report gravou, removeu or apagou. Lists are read in two steps, a load
 * call followed by repeated read calls, as the example does with CarregarUsuarios and LerUsuario
 * and with BuscarAFD and LerAFD. Several operations come in parallel forms: _vb6 forms use string
 * or int where the others use Int64, uint or ushort, 671 forms key users by CPF in place of PIS,
 * and iDClass_ or iDClassFacial_ forms carry extra fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Briledex
{
    /// <summary>
    /// What COM callers see of EvmeLin: its public instance members that are COM visible. The Log
    /// event stays on the class.
    /// </summary>
    [ComVisible(true)]
    [Guid("9C3B6F1E-2D47-4A85-B0E9-5F1A7C3D8E62")]
    public interface IEvmeLin
    {
        bool iDClass_WebSenha(string novaSenha);
        bool iDClass_WebUsuario(string novoUsuario);
        /// <summary>
        /// The port type differs across the three forms: int here, ushort in LerConfigRede, and int
        /// in LerConfigRedeV2, which also returns a nullable DHCP flag that a caller must be ready
        /// to find null.
        /// </summary>
        bool LerConfigRede_vb6(out string ip, out string netmask, out string gateway, out int porta);
        bool LerConfigRede(out string ip, out string netmask, out string gateway, out ushort porta);
        bool LerConfigRedeV2(out string ip, out string netmask, out string gateway, out int porta, out bool? usar_dhcp);
        /// <summary>
        /// The first two write forms report the write through gravou, separately from the call's
        /// result. GravarConfigRedeV2 has no gravou and adds usar_dhcp.
        /// </summary>
        bool GravarConfigRede_vb6(string ip, string netmask, string gateway, int porta, out bool gravou);
        bool GravarConfigRede(string ip, string netmask, string gateway, ushort porta, out bool gravou);
        bool GravarConfigRedeV2(string ip, string netmask, string gateway, int porta, bool usar_dhcp);
        /// <summary>
        /// Returns the same seven values as LerInfo, but every one is a string, including the
        /// numeric counters.
        /// </summary>
        bool LerInfo_vb6(out string sn, out string tam_bobina, out string restante_bobina, out string uptime,
            out string cortes, out string papel_acumulado, out string nsr_atual);
        bool LerInfo(out string sn, out uint tam_bobina, out uint restante_bobina, out uint uptime,
            out uint cortes, out uint papel_acumulado, out uint nsr_atual);
        /// <summary>
        /// Adds paper_ok and the firmware and MRP version strings to the seven values of LerInfo.
        /// </summary>
        bool LerInfo_v2(out string sn, out uint tam_bobina, out uint restante_bobina, out uint uptime,
            out uint cortes, out uint papel_acumulado, out uint nsr_atual, out bool paper_ok, out string versionFW, out string versionMRP);
        bool iDClassFacial_LerInfoFacial(out string numero_serial, out string versao_firmware, out string numero_de_faces, out string numero_de_faces_maximo);
        bool LerDataHora(out int ano, out int mes, out int dia, out int hora, out int minuto, out int segundo);
        /// <summary>
        /// The 671 date and time forms carry a timezone int in addition to the six date and time
        /// fields.
        /// </summary>
        bool LerDataHora671(out int ano, out int mes, out int dia, out int hora, out int minuto, out int segundo, out int timezone);
        bool GravarDataHora(int ano, int mes, int dia, int hora, int minuto, int segundo, out bool gravou);
        bool GravarDataHora671(int ano, int mes, int dia, int hora, int minuto, int segundo,
            int timezone, out bool gravou);
        bool LerConfigHVerao(out int iAno, out int iMes, out int iDia, out int fAno, out int fMes, out int fDia);
        bool GravarConfigHVerao(int iAno, int iMes, int iDia, int fAno, int fMes, int fDia, out bool gravou);
        bool iDClass_DefinirBobina(int nValor);
        bool iDClassFacial_GravarConfiguracaoCamera(int distancia_identificacao, int brilho_leds, int brilho_ativacao_leds);
        bool iDClassFacial_LerConfiguracaoCamera(out int distancia_identificacao, out int brilho_leds, out int brilho_ativacao_leds, out string calibration_state);
        bool iDClassFacial_ConfigurarLimite10000Faces(string senha);
        string ProcurarREPs();
        /// <summary>
        /// The example reads tipoDocumento 1 as CNPJ and any other value as CPF. The iDClass_ forms
        /// add a separate cpf string.
        /// </summary>
        bool LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco);
        bool iDClass_LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco, out string cpf);
        bool GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, out bool gravou);
        bool iDClass_GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, string cpf, out bool gravou);
        /// <summary>
        /// Its twelve outputs have the same names, types and order as the fields of
        /// GetSystemInformationResult.
        /// </summary>
        bool iDClass_LerInformacoesSistema(out int uptime, out int user_count, out int template_count, out int ticks,
            out int cuts, out int coil_paper, out int total_paper, out bool paper_ok, out string low_paper, out int memory,
            out int used_mrp, out int last_nsr);
        bool iDClassFacial_IniciarCadastroRemoto(Int64 cpf);
        bool iDClassFacial_CancelarCadastroRemoto();
        bool iDClassFacial_ObterStatusCadastroRemoto(out bool? esta_cadastrando, out bool? esta_cadastrando_remotamente);
        /// <summary>
        /// The image is passed as Base64 text here and as raw bytes in
        /// iDClassFacial_CadastrarImagem. Both forms report face_error and default realizar_match
        /// to true.
        /// </summary>
        bool iDClassFacial_CadastrarImagemB64(Int64 cpf, string image_b64, uint image_timestamp, out string face_error, bool realizar_match = true);
        bool iDClassFacial_CadastrarImagem(Int64 cpf, byte[] image, uint image_timestamp, out string face_error, bool realizar_match = true);
        bool iDClassFacial_ResgatarImagemB64(Int64 cpf, out string image_b64, out bool? possui_face);
        bool iDClassFacial_ResgatarImagem(Int64 cpf, out byte[] image, out bool? possui_face);
        bool iDClassFacial_RemoverImagem(Int64 cpf);
        /// <summary>
        /// Takes a starting NSR or a starting date, either of which may be null, and a limit that
        /// defaults to 0. BuscarAFD takes only a starting NSR, which the example passes as 1.
        /// </summary>
        bool iDClass_BuscarAFD(int? initial_nsr, DateTime? initial_date, int? limit = 0);
        bool BuscarAFD(int nsr, bool isRep671 = false);
        bool LerAFD(out string linha);
        bool LerAFD(bool isRep671, out string linha);
        /// <summary>
        /// Returns the AFD as a single string from one call, whereas BuscarAFD followed by LerAFD
        /// returns it through repeated calls.
        /// </summary>
        string ObterCompletoAFD(bool isRep671 = false);
        bool CarregarUsuarios(bool incluir_ndig, out int num_usuarios);
        bool CarregarUsuarios671(bool incluir_ndig, out int num_usuarios);
        bool iDClassFacial_CarregarUsuarios(out int nun_usuarios);
        /// <summary>
        /// LerUsuario_vb6 returns the PIS as a string, LerUsuario returns it as Int64, and
        /// LerUsuario671 returns a CPF in its place. All three give ndig and none give templates.
        /// </summary>
        bool LerUsuario_vb6(out string pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig);
        bool LerUsuario671(out Int64 cpf, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig);
        bool LerUsuario(out Int64 pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out int ndig);
        /// <summary>
        /// The iDClass_ readers add matricula and return the templates as strings. The facial
        /// reader drops barras and templates and returns possui_face instead.
        /// </summary>
        bool iDClass_LerUsuario(out Int64 pis, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates);
        bool iDClass_LerUsuario671(out Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates);
        bool iDClassFacial_LerUsuario(out Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out uint rfid, out int privilegios, out bool possui_face);
        /// <summary>
        /// The LerDadosUsuario forms take the key as an input, whereas the LerUsuario forms return
        /// it as an output.
        /// </summary>
        bool LerDadosUsuario_vb6(string pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios);
        bool LerDadosUsuario(Int64 pis, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios);
        bool LerDadosUsuario671(Int64 cpf, out string nome, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios);
        bool iDClass_LerDadosUsuario(Int64 pis, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates);
        bool iDClass_LerDadosUsuario671(Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out string barras, out uint rfid, out int privilegios, out string[] templates);
        bool iDClassFacial_LerDadosUsuario(Int64 cpf, out string nome, out Int64 matricula, out int codigo, out string senha,
            out uint rfid, out int privilegios, out bool possui_face, out uint image_timestamp);
        bool RemoverUsuario_vb6(string pis, out bool removeu);
        bool RemoverUsuario(Int64 pis, out bool removeu);
        bool RemoverUsuario671(Int64 cpf, out bool removeu);
        bool GravarUsuario_vb6(string pis, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou);
        bool GravarUsuario(Int64 pis, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou);
        bool GravarUsuario671(Int64 cpf, string nome, int codigo, string senha, string barras, uint rfid, int privilegios,
            out bool gravou);
        bool iDClass_GravarUsuario(Int64 pis, string nome, Int64 matricula, int codigo, string senha, string barras, uint rfid, int privilegios, string[] templates, out bool gravou);
        /// <summary>
        /// The user write and the face write are reported separately, through gravouUsuario and
        /// gravouFace. The parameter order also differs: codigo and senha come before matricula
        /// here, but matricula comes first in iDClass_GravarUsuario.
        /// </summary>
        bool iDClassFacial_GravarUsuario(Int64 cpf, string nome, int codigo, string senha, Int64 matricula, uint rfid, int privilegios,
            string image_b64, uint image_timestamp, bool do_match, out string face_error, out bool gravouUsuario, out bool gravouFace);
        bool iDClass_GravarUsuario671(Int64 cpf, string nome, Int64 matricula, int codigo, string senha, string barras, uint rfid, int privilegios, string[] templates, out bool gravou);
        bool ApagarAdmins(out bool ok);
        bool ApagarTemplatesUsuario_vb6(string pis, out bool apagou);
        bool ApagarTemplatesUsuario(Int64 pis, out bool apagou);
        bool GravarTemplateUsuario_vb6(string pis, byte[] template_bin, out bool gravou);
        bool GravarTemplateUsuario(Int64 pis, byte[] template_bin, out bool gravou);
        bool GravarTemplateUsuarioStr_vb6(string pis, string template_base64, out bool gravou);
        bool GravarTemplateUsuarioStr(Int64 pis, string template_base64, out bool gravou);
        /// <summary>
        /// After this load, LerTemplate and LerTemplateStr are the matching reads, returning bytes
        /// or Base64 text respectively.
        /// </summary>
        bool CarregarTemplatesUsuario_vb6(string pis, out int num_templates);
        bool CarregarTemplatesUsuario(Int64 pis, out int num_templates);
        bool LerTemplate(out byte[] template_bin);
        bool LerTemplateStr(out string template_base64);
        /// <summary>
        /// ExtractTemplate takes image bytes together with the image's width and height.
        /// JoinTemplates takes exactly three templates and returns one.
        /// </summary>
        bool ExtractTemplate(byte[] bytes, int width, int height, out byte[] template_bin);
        bool JoinTemplates(byte[] template1_bin, byte[] template2_bin, byte[] template3_bin, out byte[] resultado_bin);

        /// <summary>
        /// The example sets the port through iDClass_ConfigurePort before connecting, rather than
        /// through this property.
        /// </summary>
        string iDClassLogin { get; set; }
        string iDClassPassword { get; set; }
        int iDClassPort { get; set; }
        int ConnectTimeout { get; set; }
        int ReceiveTimeout { get; set; }
        int SendTimeout { get; set; }
        string IP { get; }
        string iDClassSession { get; }
        string VersaoFW { get; }
        string Serial { get; }
        string Modelo { get; }
        bool? IsFacial { get; }
        bool m_IsConnected { get; }

        void iDClass_ConfigurePort(int port);
        bool GetModeloVersao(out string modelo);
        /// <summary>
        /// Conectar_vb6 takes the passcode as text defaulting to "0", Conectar takes it as a UInt32
        /// defaulting to 0, and iDClass_Conectar takes a login and password, with the port
        /// defaulting to 443.
        /// </summary>
        EvmeLin.ErrosRep Conectar_vb6(string ip, int port, string passcode = "0");
        EvmeLin.ErrosRep iDClass_Conectar(string ip, string cLogin, string cSenha, int port = 443);
        EvmeLin.ErrosRep Conectar(string ip, int port, UInt32 passcode = 0);
        void Desconectar();
        /// <summary>
        /// GetLastLog returns the log through an out string, while LastLog returns it directly. The
        /// example prints LastLog next to a failed ErrosRep.
        /// </summary>
        bool GetLastLog(out string log);
        string LastLog();
    }
}
