/*
 * Converts a list of RentelioUsuario objects to and from two binary streams: one holds a
 * fixed-size UsbUserStruct record per user, the other holds the users' templates as fixed-size
 * blocks. GravarDados turns each user into a record whose num_digitais counts the template blocks
 * it appended. LerDados splits the user stream by record size and reads back that many blocks for
 * each user in turn. The template stream has no per-user header, so both streams must keep the
 * same user order and be read from their starts. All text fields share the code page 1252 encoding
 * in s_Enc.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Briledex.iDClass;

namespace Briledex
{
    [ComVisible(false)]
    public static class EvmeLinUsbUserManagement
    {
        /// <summary>
        /// Code page 1252 is single-byte, so each character takes one byte and a field's byte limit
        /// is also its character limit.
        /// </summary>
        static Encoding s_Enc = Encoding.GetEncoding(1252);

        /// <summary>
        /// Sequential layout fixes the record format: field order and the three array sizes decide
        /// Marshal.SizeOf, which LerDados uses to split the user file, so any change here makes
        /// existing files unreadable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
        private struct UsbUserStruct
        {
            /// <summary>
            /// The 64-bit PIS is stored as two 32-bit halves, high half first; only the PIS
            /// property should touch them.
            /// </summary>
            private uint pis_mais_sig;
            private uint pis_menos_sig;
            public uint cartao_rfid;
            public uint codigo;
            /// <summary>
            /// Tells LerDados how many TAM_TEMPLATE blocks to take from the template stream for
            /// this user; GravarDados rejects more than 10.
            /// </summary>
            public byte num_digitais; //Max= 10.
            /// <summary>
            /// The getters read these arrays directly, so each must be filled by its setter or by
            /// deserialization before it is read; GravarDados calls all three setters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ProtoPackets.TAM_SENHA)]
            private byte[] bytesSenha;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ProtoPackets.TAM_NOME_USUARIO)]
            private byte[] bytesNome;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ProtoPackets.TAM_CARTAO_BARRAS)]
            private byte[] bytesBarras;
            public byte privilegios; //Nível

            public ulong PIS
            {
                // Example: pis_mais_sig 1 and pis_menos_sig 2 give (1 << 32) + 2 = 4294967298.
                get { return (((ulong)pis_mais_sig) << 32) + pis_menos_sig; }
                // Reverse split: 4294967298 gives a high half of 1 and a low half of 2.
                set { pis_mais_sig = (uint)(value >> 32); pis_menos_sig = (uint)(value & 0xFFFFFFFF); }
            }
            public string Senha
            {
                // Decodes bytes up to the first zero, e.g. "ab\0\0" gives "ab"; if no zero is
                // found, the whole field is decoded.
                get
                {
                    int i = 0;
                    for (; i < bytesSenha.Length; i++)
                        if (bytesSenha[i] == 0)
                            break;
                    if (i == 0)
                        return "";
                    return s_Enc.GetString(bytesSenha, 0, i);
                }

                // Clearing first keeps a shorter new value from leaving the tail of an older one.
                // Null leaves all zeros, which the getter reads as "". A value longer than
                // TAM_SENHA is cut, with no terminating zero.
                set
                {
                    if (bytesSenha == null)
                        bytesSenha = new byte[ProtoPackets.TAM_SENHA];
                    Array.Clear(bytesSenha, 0, ProtoPackets.TAM_SENHA);
                    if (value != null)
                    {
                        byte[] aux = s_Enc.GetBytes(value);
                        if (aux.Length > ProtoPackets.TAM_SENHA)
                        {
                            Array.Copy(aux, bytesSenha, ProtoPackets.TAM_SENHA);
                            return;
                        }

                        Array.Copy(aux, bytesSenha, aux.Length);
                    }
                }
            }

            public string Nome
            {
                // Same zero-terminated scan as Senha, over TAM_NOME_USUARIO bytes.
                get
                {
                    int i = 0;
                    for (; i < bytesNome.Length; i++)
                        if (bytesNome[i] == 0)
                            break;
                    if (i == 0)
                        return "";
                    return s_Enc.GetString(bytesNome, 0, i);
                }

                // Same clear, copy and truncate rules as Senha, capped at TAM_NOME_USUARIO bytes.
                set
                {
                    if (bytesNome == null)
                        bytesNome = new byte[ProtoPackets.TAM_NOME_USUARIO];
                    Array.Clear(bytesNome, 0, ProtoPackets.TAM_NOME_USUARIO);
                    if (value != null)
                    {
                        byte[] aux = s_Enc.GetBytes(value);
                        if (aux.Length > ProtoPackets.TAM_NOME_USUARIO)
                        {
                            Array.Copy(aux, bytesNome, ProtoPackets.TAM_NOME_USUARIO);
                            return;
                        }
                        Array.Copy(aux, bytesNome, aux.Length);
                    }
                }
            }

            public string Barras
            {
                // Same zero-terminated scan as Senha, over TAM_CARTAO_BARRAS bytes.
                get
                {
                    int i = 0;
                    for (; i < bytesBarras.Length; i++)
                        if (bytesBarras[i] == 0)
                            break;
                    if (i == 0)
                        return "";
                    return s_Enc.GetString(bytesBarras, 0, i);
                }

                // Same clear, copy and truncate rules as Senha, capped at TAM_CARTAO_BARRAS bytes.
                set
                {
                    if (bytesBarras == null)
                        bytesBarras = new byte[ProtoPackets.TAM_CARTAO_BARRAS];
                    Array.Clear(bytesBarras, 0, ProtoPackets.TAM_CARTAO_BARRAS);
                    if (value != null)
                    {
                        byte[] aux = s_Enc.GetBytes(value);
                        if (aux.Length > ProtoPackets.TAM_CARTAO_BARRAS)
                        {
                            Array.Copy(aux, bytesBarras, ProtoPackets.TAM_CARTAO_BARRAS);
                            return;
                        }
                        Array.Copy(aux, bytesBarras, aux.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one record per user to bwUsr in list order and appends that user's templates to
        /// bwTmpl. With bwTmpl null, no templates are written and num_digitais is 0 even if
        /// Digitais has entries. The count check runs after the templates are written, so on the
        /// exception the template stream already holds that user's blocks while bwUsr lacks the
        /// record.
        /// </summary>
        public static void GravarDados(IList<RentelioUsuario> usrs, BinaryWriter bwUsr, BinaryWriter bwTmpl)
        {
            foreach (RentelioUsuario cusr in usrs)
            {
                UsbUserStruct u = new UsbUserStruct();
                u.PIS = cusr.PIS;
                // RFID is 64-bit; the cast keeps only the low 32 bits, e.g. 0x100000005 becomes 5.
                u.cartao_rfid = (uint)cusr.RFID;
                u.codigo = cusr.Codigo;
                u.Senha = cusr.Senha;
                u.Nome = cusr.Nome;
                u.Barras = cusr.Barras;
                u.privilegios = cusr.Priv;

                // Counts only non-null templates, since null entries are skipped without writing a
                // block.
                int nTmpls = 0;
                if (bwTmpl != null)
                {
                    if (cusr.Digitais != null)
                    {
                        foreach (byte[] aDig in cusr.Digitais)
                        {
                            if (aDig != null)
                            {
                                // Every template takes exactly TAM_TEMPLATE bytes. Longer ones are
                                // cut and shorter ones are padded with zeros.
                                byte[] bBuffer = new byte[ProtoPackets.TAM_TEMPLATE];
                                if (aDig.Length > ProtoPackets.TAM_TEMPLATE)
                                    Array.Copy(aDig, 0, bBuffer, 0, ProtoPackets.TAM_TEMPLATE);
                                else
                                    aDig.CopyTo(bBuffer, 0);
                                bwTmpl.Write(bBuffer);
                                nTmpls += 1;
                            }
                        }
                        // The limit keeps the count within the byte-sized num_digitais field.
                        if (nTmpls > 10)
                            throw new ApplicationException("Mais de 10 digitais para um usuário!");
                    }
                }

                u.num_digitais = (byte)nTmpls;
                byte[] raw = Briledex.ProtoPackets.RawSerialize(u);
                bwUsr.Write(raw);
            }
        }

        /// <summary>
        /// Reads users in stream order. brTmpl must be positioned at the first block of the first
        /// user. At the end of the template stream, ReadBytes returns shorter or empty arrays
        /// rather than throwing.
        /// </summary>
        public static IList<RentelioUsuario> LerDados(BinaryReader brUsr, BinaryReader brTmpl)
        {
            // A length that is not a whole number of records means the file does not match this
            // layout.
            if (brUsr.BaseStream.Length % Marshal.SizeOf(typeof(UsbUserStruct)) != 0)
                throw new ApplicationException("Tamanho do arquivo de usuários inválido!");

            List<RentelioUsuario> lstRet = new List<RentelioUsuario>();

            // Example: a stream three records long yields nUsers = 3.
            int nUsers = (int)brUsr.BaseStream.Length / Marshal.SizeOf(typeof(UsbUserStruct));
            for (int i = 0; i < nUsers; i++)
            {
                UsbUserStruct uus = (UsbUserStruct)
                    Briledex.ProtoPackets.ReadStruct(brUsr.ReadBytes(Marshal.SizeOf(typeof(UsbUserStruct))), typeof(UsbUserStruct));

                RentelioUsuario cusr = new RentelioUsuario();
                cusr.PIS = uus.PIS;
                // The 32-bit card number widens to 64 bits, so values read back never exceed 32
                // bits.
                cusr.RFID = uus.cartao_rfid;
                cusr.Codigo = uus.codigo;
                cusr.Senha = uus.Senha;
                cusr.Nome = uus.Nome;
                cusr.Barras = uus.Barras;
                cusr.Priv = uus.privilegios;

                // With no template stream Digitais stays empty. Otherwise each user takes the next
                // num_digitais blocks, so the stream position carries over from one user to the
                // next.
                cusr.Digitais = new byte[0][];
                if (brTmpl != null)
                {
                    // Each block comes back at full TAM_TEMPLATE length, including any zero
                    // padding added on write.
                    byte[][] aTmpls = new byte[uus.num_digitais][];
                    for (int j = 0; j < uus.num_digitais; j++)
                        aTmpls[j] = brTmpl.ReadBytes(ProtoPackets.TAM_TEMPLATE);
                    cusr.Digitais = aTmpls;
                }

                lstRet.Add(cusr);
            }

            return lstRet;
        }
    }

    /// <summary>
    /// Plain holder for one user's data; each Digitais entry is one template's bytes.
    /// </summary>
    [ComVisible(false)]
    public class RentelioUsuario
    {
        public string Nome { get; set; }
        public UInt64 PIS { get; set; }
        public UInt32 Codigo { get; set; }
        public string Senha { get; set; }
        public string Barras { get; set; }
        public UInt64 RFID { get; set; }
        public Byte Priv { get; set; }
        /// <summary>
        /// GravarDados accepts null here and skips null entries; LerDados always sets a non-null
        /// array.
        /// </summary>
        public IList<byte[]> Digitais { get; set; }
    }
}
