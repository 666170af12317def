/*
 * A COM-visible component that moves user records and fingerprint templates between binary files
 * and a caller, one field at a time. A read session starts with CarregarUsuarios, which loads the
 * whole list through EvmeLinUsbUserManagement.LerDados. LerUsuario then walks that list with a
 * cursor, and CarregarTemplatesUsuario picks one user by PIS so that LerTemplate can walk that
 * user's templates. A write session starts with IniciaGravacao, collects users and templates in
 * memory through AdicionarUsuario and AdicionarTemplate, and FinalizarGravacao hands the list to
 * GravarDados. Both sessions share the mode and cursor fields, which ResetState clears, so
 * starting one session discards the other.
 */
using System;
using System.Runtime.InteropServices;

using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Collections.Generic; // para a List

namespace Briledex {
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  [ProgId("EvmeLin.EvmeLinUsb")]
  [Guid("d4498b68-74d6-46ba-883a-0bd0c4ed9b1d")]
  public class EvmeLinUsb : IEvmeLinUsb {
    enum Mode {
      Desconhecido,
      Gravacao,
      Leitura
    }

    /// <summary>
    /// Gates every public method: Leitura is set only after a successful load, and Gravacao only by
    /// IniciaGravacao.
    /// </summary>
    private Mode m_Mode;
    private string m_LastError;

    private IList<RentelioUsuario> m_ReadUsers;
    private List<RentelioUsuario> m_WriteUsers;
    /// <summary>
    /// Index of the next user LerUsuario returns.
    /// </summary>
    private int m_CurReadUser;
    /// <summary>
    /// Index into m_ReadUsers of the user chosen by CarregarTemplatesUsuario; -1 means none is
    /// chosen, and LerTemplate refuses to run.
    /// </summary>
    private int m_CurUserTemplates;
    /// <summary>
    /// Index of the next template LerTemplate returns for that user.
    /// </summary>
    private int m_CurTemplate;

    /// <summary>
    /// Leaves m_LastError untouched; each public method clears the error itself.
    /// </summary>
    private void ResetState() {
      m_Mode = Mode.Desconhecido;
      m_ReadUsers = null;
      m_CurReadUser = 0;
      m_CurUserTemplates = -1;
      m_CurTemplate = -1;
      m_WriteUsers = null;
    }

    /// <summary>
    /// Returns an empty string instead of null before any call has recorded an error.
    /// </summary>
    public string GetLastError() {
      if (m_LastError == null)
        return "";
      else
        return m_LastError;
    }

    public bool CarregarUsuarios(string fileNameUsuarios, string fileNameDigitais, out int numUsrs,
      out bool leuDigitais)
    {
      m_LastError = "";
      // Reset comes before opening any file, so a failed load leaves the mode at Desconhecido and
      // every read call fails until a load succeeds.
      ResetState();
      numUsrs = 0;
      leuDigitais = false;
      try {
        BinaryReader brUsr = new BinaryReader(new FileStream(fileNameUsuarios, FileMode.Open));
        BinaryReader brFingers = null;
        // A fingerprint file that is missing or cannot be opened is ignored: brFingers stays null,
        // LerDados gets null, and leuDigitais reports false.
        if ((fileNameDigitais != null) && (fileNameDigitais != "")) {
          try {
            brFingers = new BinaryReader(new FileStream(fileNameDigitais, FileMode.Open));
          }
          catch {
            // ok, abre só os de usuários.
          }
        }
        m_ReadUsers = EvmeLinUsbUserManagement.LerDados(brUsr, brFingers);
        brUsr.Close();
        if (brFingers != null)
          brFingers.Close();
        // A null result from LerDados is treated as malformed file content.
        if (m_ReadUsers == null) {
          m_LastError = "Erro nos dados do arquivo!";
          return false;
        }
        numUsrs = m_ReadUsers.Count;
        leuDigitais = (brFingers != null);
        m_Mode = Mode.Leitura;
        return true;
      }
      catch (Exception e) {
        m_LastError = e.Message;
      }
      return false;
    }

    /// <summary>
    /// Lê os dados do usuário atual e passa para o próximo (sem depender do PIS)
    /// </summary>
    public bool LerUsuario(out long pis, out string nome, out uint codigo, out string senha,
              out string barras, out ulong rfid, out int privilegios, out int num_templates)
    {
      m_LastError = "";
      pis = 0;
      nome = "";
      codigo = 0;
      senha = "";
      barras = "";
      rfid = 0;
      privilegios = 0;
      num_templates = 0;
      if ((m_Mode != Mode.Leitura) || (m_ReadUsers == null)) {
        m_LastError = "CarregarUsuarios() precisa ser chamada antes!";
        return false;
      }
      // The cursor only moves forward, so with 3 users the fourth call fails. Reading the list
      // again needs another CarregarUsuarios.
      if ((m_CurReadUser >= 0) && (m_CurReadUser < m_ReadUsers.Count)) {
        RentelioUsuario u = m_ReadUsers[m_CurReadUser];
        // PIS is stored unsigned and cast to long for the caller; CarregarTemplatesUsuario
        // compares with the same cast.
        pis = (long)u.PIS;
        nome = u.Nome;
        codigo = u.Codigo;
        senha = u.Senha;
        barras = u.Barras;
        rfid = u.RFID;
        privilegios = u.Priv;
        num_templates = u.Digitais.Count;
        m_CurReadUser++;
        return true;
      }
      m_LastError = "Já leu todos os usuários, fim da lista!";
      return false;
    }

    public bool CarregarTemplatesUsuario(long pis, out int num_templates) {
      m_LastError = "";
      num_templates = 0;
      // Cleared before the search, so a failed lookup also stops LerTemplate until a later lookup
      // succeeds.
      m_CurUserTemplates = -1;
      if ((m_Mode != Mode.Leitura) || (m_ReadUsers == null)) {
        m_LastError = "CarregarUsuarios() precisa ser chamada antes!";
        return false;
      }
      // The first user with a matching PIS wins, so templates of later duplicates cannot be
      // reached.
      for (int i = 0; i < m_ReadUsers.Count; i++) {
        RentelioUsuario u = m_ReadUsers[i];
        if ((long)u.PIS == pis) {
          m_CurUserTemplates = i;
          m_CurTemplate = 0;          // Começa no primeiro
          num_templates = u.Digitais.Count;
          return true;
        }
      }
      m_LastError = "PIS não encontrado!";
      return false;
    }

    public bool LerTemplate(out byte[] template_bin) {
      m_LastError = "";
      template_bin = null;
      if ((m_Mode != Mode.Leitura) || (m_ReadUsers == null) || (m_CurUserTemplates < 0)) {
        m_LastError = "CarregarTemplatesUsuario() precisa ser chamada antes!";
        return false;
      }
      RentelioUsuario u = m_ReadUsers[m_CurUserTemplates];
      // For a user with 2 templates, calls return index 0, then 1, then fail.
      if ((m_CurTemplate >= 0) && (m_CurTemplate < u.Digitais.Count)) {
        template_bin = u.Digitais[m_CurTemplate];
        m_CurTemplate++;
        return true;
      }
      m_LastError = "Fim das digitais desse usuário.";
      return false;      
    }

    public bool LerTemplateStr(out string template_base64) {
      template_base64 = "";
      // When this fails, the error message is the one LerTemplate set.
      if (LerTemplate(out byte[] bin)) {
        template_base64 = Convert.ToBase64String(bin);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Prepara o componente EvmeLinUsb para gravar os dados de usuário e digitais em um
    /// arquivo do tipo correto.
    /// </summary>
    public void IniciaGravacao() {
      // Drops any list loaded for reading.
      ResetState();
      m_Mode = Mode.Gravacao;
      m_WriteUsers = new List<RentelioUsuario>();
    }

    /// <summary>
    /// Adiciona um usuário que será gravado com a chamada a função FinalizarGravacao()
    /// </summary>
    public bool AdicionarUsuario(long pis, string nome, uint codigo,
              string senha, string barras, ulong rfid, int privilegios) {
      m_LastError = "";
      // PIS values are not checked for duplicates; AdicionarTemplate only ever finds the first
      // user added with a given PIS.
      if ((m_Mode != Mode.Gravacao) || (m_WriteUsers == null)) {
        m_LastError = "IniciaGravacao precisa ser chamada antes!";
        return false;
      }
      RentelioUsuario u = new RentelioUsuario();
      // A negative pis wraps to a large unsigned value; AdicionarTemplate casts it back to long,
      // so the lookup still matches.
      u.PIS = (ulong)pis;
      u.Nome = nome;
      u.Codigo = codigo;
      u.Senha = senha;
      u.Barras = barras;
      u.RFID = rfid;
      u.Priv = (byte)privilegios;
      u.Digitais = new List<byte[]>();
      m_WriteUsers.Add(u);
      return true;
    }

    /// <summary>
    /// Adiciona um template no usuário especificado
    /// </summary>
    public bool AdicionarTemplate(long pis, byte[] template_bin) {
      m_LastError = "";
      if ((m_Mode != Mode.Gravacao) || (m_WriteUsers == null)) {
        m_LastError = "IniciaGravacao precisa ser chamada antes!";
        return false;
      }
      // An empty array passes; only null or more than TAM_TEMPLATE bytes is rejected.
      if ((template_bin == null) || (template_bin.Length > ProtoPackets.TAM_TEMPLATE)) {
        m_LastError = "Template inválido!";
        return false;
      }
      // Busca o usuário para adicionar o template nele
      for (int i = 0; i < m_WriteUsers.Count; i++) {
        RentelioUsuario u = m_WriteUsers[i];
        if ((long)u.PIS == pis) {
          // Each user holds at most 10 templates.
          if (u.Digitais.Count < 10) {
            // Stores the caller's array itself, so later changes to it show up in what
            // FinalizarGravacao writes.
            u.Digitais.Add(template_bin);
            return true;
          }
          m_LastError = "Tentativa de adicionar mais de 10 digitais nesse usuário!";
          return false;
        }
      }
      m_LastError = "PIS não encontrado! Chame a função AdicionarUsuario antes.";
      return false;
    }

    /// <summary>
    /// Adiciona um template no formato base64 no usuario especificado
    /// </summary>
    public bool AdicionarTemplateStr(long pis, string template_base64) {
      m_LastError = "";
      try {
        // Bad base64 text or null input throws here, and the catch below turns the exception into
        // an error message.
        byte[] bin = Convert.FromBase64String(template_base64);
        return AdicionarTemplate(pis, bin);
      }
      catch (Exception e) {
        // Keeps a message that AdicionarTemplate already set, rather than replacing it with the
        // exception text.
        if (m_LastError == "")
          m_LastError = "Exceção: " + e.Message;
      }
      return false;
    }

    /// <summary>
    /// Cria os arquivos de usuários e digitais
    /// </summary>
    public bool FinalizarGravacao(string fileNameUsuarios, string fileNameDigitais) {
      m_LastError = "";
      if ((m_Mode != Mode.Gravacao) || (m_WriteUsers == null)) {
        m_LastError = "IniciaGravacao precisa ser chamada antes!";
        return false;
      }
      BinaryWriter bwUsr = null;
      BinaryWriter bwFingers = null;
      try {
        // FileMode.Create overwrites an existing file.
        bwUsr = new BinaryWriter(new FileStream(fileNameUsuarios, FileMode.Create));
        if ((fileNameDigitais != null) && (fileNameDigitais != "")) {
          try {
            // If this fails, m_LastError stays set, so the check below returns false even though
            // the user file is written.
            bwFingers = new BinaryWriter(new FileStream(fileNameDigitais, FileMode.Create));
          }
          catch (Exception e) {
            // o arquivo de usuários ainda é gravado, sem digitais, mas a função retorna false.
            m_LastError = "Exceção: " + e.Message;
          }
        }
        // Receives a null fingerprint writer when no fingerprint file was requested or opened.
        EvmeLinUsbUserManagement.GravarDados(m_WriteUsers, bwUsr, bwFingers);
        bwUsr.Close();
        if (bwFingers != null)
          bwFingers.Close();
        // True only when no step recorded an error.
        return m_LastError == "";
      }
      catch (Exception e) {
        m_LastError = "Exceção: " + e.Message;
      }
      finally {
        // Closes what an exception above left open; a second Close does nothing.
        try { if (bwUsr != null) bwUsr.Close(); } catch { }
        try { if (bwFingers != null) bwFingers.Close(); } catch { }
      }
      // Reached only after an exception was caught.
      return false;
    }
  }

// Fim do namespace
}
