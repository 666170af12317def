/*
 * Defines the fixed binary layouts exchanged with the device over the network, plus helpers that
 * turn them into bytes and back. Each struct is marshaled in declaration order: RawSerialize
 * copies a struct into a new byte array, and ReadStruct rebuilds one from a received buffer.
 * Multi-byte integer fields travel big-endian, so callers call hton on a struct before
 * RawSerialize and ntoh on the unboxed result after ReadStruct. Byte fields and fixed text arrays
 * are never swapped. Text fields are fixed-size, zero-padded byte arrays, read and written through
 * properties that use the shared Windows-1252 encoding.
 */
using System;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;

namespace Briledex
{
	/// <summary>
	/// Holds only constants, nested packet types and static helpers, with no instance state.
	/// </summary>
	internal class ProtoPackets
	{
		#region Defines

		public const uint COMM_AUTH_MAGIC = 0xF10DA15E;
		public const uint COMM_REP_VER = 0x01;
		public const uint COMM_PC_VER = 0x01;
		public const int TAM_SETOR = 4096;
		public const int TAM_SERIALNUM = 18;
		public const int TAM_CARTAO_BARRAS = 16;
		public const int TAM_NOME_USUARIO = 52;
		public const int TAM_SENHA = 6;
		public const int TAM_RAZAOSOCIAL = 151;
		public const int TAM_ENDERECO = 101;

		public const int TAM_TEMPLATE = 4096 - 9;

		public const int ETH_MAX_USERS_PER_PACKET = 100;
		public const int ETH_MAX_AFD_BYTES_PER_PACKET = 5110;
		/// <summary>
		/// Typed as byte so it can go straight into packet_afd_get_req.num_setores.
		/// </summary>
		public const byte ETH_AFD_MAX_SETORES_POR_VEZ = 127;
		public const int MRP_TAM_DADOS_SETOR = 509; // 512 - 3

		// Estrutura do cabecalho dos pacotes. (4 bytes)
		[Serializable]
		public struct packet_head
		{
			public UInt16 cmd;   // Tamanho = 2 bytes
			public UInt16 len;   // Tamanho = 2 bytes

			/// <summary>
			/// Converts both fields in place after the header is read. The casts go through Int16
			/// because IPAddress only has signed overloads, and the bit pattern survives the round
			/// trip, so a length of 0xFFFF still reads as 65535.
			/// </summary>
			public void ntoh()
			{
				cmd = (UInt16)IPAddress.NetworkToHostOrder((Int16)cmd);
				len = (UInt16)IPAddress.NetworkToHostOrder((Int16)len);
			}
			public void hton()
			{
				cmd = (UInt16)IPAddress.HostToNetworkOrder((Int16)cmd);
				len = (UInt16)IPAddress.HostToNetworkOrder((Int16)len);
			}
		}

		// COMM_CMD_AUTH
		[Serializable]
		public struct packet_auth_req
		{
			public UInt32 magic;       // Tamanho = 4 bytes
			public UInt32 pc_ver;      // Tamanho = 4 bytes
			public UInt32 passcode;    // Tamanho = 4 bytes

			/// <summary>
			/// Has no ntoh; all three fields are swapped in place before the struct is serialized.
			/// </summary>
			public void hton()
			{
				magic = (UInt32)IPAddress.HostToNetworkOrder((Int32)magic);
				pc_ver = (UInt32)IPAddress.HostToNetworkOrder((Int32)pc_ver);
				passcode = (UInt32)IPAddress.HostToNetworkOrder((Int32)passcode);
			}
		}

		// COMM_CMD_AUTH_RESP
		[Serializable]
		public struct packet_auth_resp
		{
			public UInt32 rep_ver;     // Tamanho = 4 bytes

			public void ntoh()
			{
				rep_ver = (UInt32)IPAddress.NetworkToHostOrder((Int32)rep_ver);
			}
		}

		// COMM_CMD_INFO_RESP
		[Serializable]
		public struct packet_info_resp
		{
			public UInt32 stats_decimetros_acum;			// Tamanho = 4 bytes
			public UInt32 stats_decimetros_restantes;		// Tamanho = 4 bytes
			public UInt32 stats_decimetros_bobina;			// Tamanho = 4 bytes
			public UInt32 stats_num_cortes;					// Tamanho = 4 bytes
			public UInt32 stats_uptime;						// Tamanho = 4 bytes
			public UInt32 stats_nsr_atual;					// Tamanho = 4 bytes

			/// <summary>
			/// Marshaled as exactly 18 inline bytes. The array must be non-null before the serial
			/// is read, which ReadStruct or the setter guarantees.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_SERIALNUM)]
			private byte[] bytesNumeroSerial;	// Tamanho = 18 bytes

			public string NumeroSerial
			{
				// Scans to the first zero byte and decodes only the bytes before it, so "AB"
				// followed by zeros gives "AB". If no zero byte appears, all 18 bytes are decoded,
				// and a leading zero gives an empty string.
				get
				{
					int i = 0;
					while (i < bytesNumeroSerial.Length)
					{
						if (bytesNumeroSerial[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return "";

					return s_Enc.GetString(bytesNumeroSerial, 0, i);
				}
				// Allocates the buffer on first use and zeroes it, so no bytes from a longer
				// earlier value remain. It then copies the encoded value, cut at 18 bytes; a null
				// value leaves the field all zeros. A value of exactly 18 bytes leaves no
				// terminating zero, which the getter handles by reading the whole array.
				set
				{
					if (bytesNumeroSerial == null)
						bytesNumeroSerial = new byte[TAM_SERIALNUM];

					Array.Clear(bytesNumeroSerial, 0, TAM_SERIALNUM);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_SERIALNUM)
							Array.Copy(readBytes, bytesNumeroSerial, TAM_SERIALNUM);
						else
							Array.Copy(readBytes, bytesNumeroSerial, readBytes.Length);
					}
				}
			}

			/// <summary>
			/// Swaps the six counters in place; the serial bytes need no reordering.
			/// </summary>
			public void ntoh()
			{
				stats_decimetros_acum = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_decimetros_acum);
				stats_decimetros_restantes = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_decimetros_restantes);
				stats_decimetros_bobina = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_decimetros_bobina);
				stats_num_cortes = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_num_cortes);
				stats_uptime = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_uptime);
				stats_nsr_atual = (UInt32)IPAddress.NetworkToHostOrder((Int32)stats_nsr_atual);
			}
		}

		// COMM_CMD_GET_USR_INFO
		[Serializable]
		public struct packet_usr_info
		{
			public UInt32 pis_mais_sig;                             // Tamanho = 4 bytes
			public UInt32 pis_menos_sig;                            // Tamanho = 4 bytes
			public UInt32 cartao_rfid;                              // Tamanho = 4 bytes
			public UInt32 codigo;                                   // 4
			/// <summary>
			/// The three text arrays take 6 + 52 + 16 = 74 bytes. With the 16 bytes of integers
			/// before them and the two single bytes after, the struct marshals to 92 bytes with no
			/// padding.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_SENHA)]    // 6
			byte[] bytesSenha;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_NOME_USUARIO)]
			byte[] bytesNome;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_CARTAO_BARRAS)]    // 16
			byte[] bytesBarras;						
			public byte num_digitais;                               // 1
			public byte privilegios;                                // 1

			/// <summary>
			/// Rebuilds the 64-bit PIS from its halves: mais_sig 2 and menos_sig 5 give 2 × 2^32 +
			/// 5 = 8589934597. Read it only after ntoh, or the halves are still byte-swapped.
			/// </summary>
			public ulong PIS
			{
				get
				{
					return ((ulong)pis_mais_sig << 32) | pis_menos_sig;
				}
			}

			/// <summary>
			/// Follows the same read and write rules as NumeroSerial with a 6-byte limit, so
			/// setting "1234567" stores only "123456".
			/// </summary>
			public string Senha
			{
				get
				{
					int i = 0;
					while (i < bytesSenha.Length)
					{
						if (bytesSenha[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return"";

					return s_Enc.GetString(bytesSenha, 0, i);
				}
				set
				{
					if (bytesSenha == null)
						bytesSenha = new byte[TAM_SENHA];

					Array.Clear(bytesSenha, 0, TAM_SENHA);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_SENHA)
							Array.Copy(readBytes, bytesSenha, TAM_SENHA);
						else
							Array.Copy(readBytes, bytesSenha, readBytes.Length);
					}
				}
			}

			/// <summary>
			/// Follows the same rules with a 52-byte limit.
			/// </summary>
			public string Nome
			{
				get
				{
					int i = 0;
					while (i < bytesNome.Length)
					{
						if (bytesNome[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return "";

					return s_Enc.GetString(bytesNome, 0, i);
				}
				set
				{
					if (bytesNome == null)
						bytesNome = new byte[TAM_NOME_USUARIO];

					Array.Clear(bytesNome, 0, TAM_NOME_USUARIO);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_NOME_USUARIO)
							Array.Copy(readBytes, bytesNome, TAM_NOME_USUARIO);
						else
							Array.Copy(readBytes, bytesNome, readBytes.Length);
					}
				}
			}

			/// <summary>
			/// Follows the same rules with a 16-byte limit.
			/// </summary>
			public string Barras
			{
				get
				{
					int i = 0;
					while (i < bytesBarras.Length)
					{
						if (bytesBarras[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return "";

					return s_Enc.GetString(bytesBarras, 0, i);
				}
				set
				{
					if (bytesBarras == null)
						bytesBarras = new byte[TAM_CARTAO_BARRAS];

					Array.Clear(bytesBarras, 0, TAM_CARTAO_BARRAS);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_CARTAO_BARRAS)
							Array.Copy(readBytes, bytesBarras, TAM_CARTAO_BARRAS);
						else
							Array.Copy(readBytes, bytesBarras, readBytes.Length);
					}
				}
			}

			/// <summary>
			/// Swaps the four 32-bit fields; the text arrays and the two single-byte fields go out
			/// unchanged.
			/// </summary>
			public void hton()
			{
				pis_mais_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)pis_mais_sig);
				pis_menos_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)pis_menos_sig);
				cartao_rfid = (UInt32)IPAddress.HostToNetworkOrder((Int32)cartao_rfid);
				codigo = (UInt32)IPAddress.HostToNetworkOrder((Int32)codigo);
			}

			public void ntoh()
			{
				pis_mais_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_mais_sig);
				pis_menos_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_menos_sig);
				cartao_rfid = (UInt32)IPAddress.NetworkToHostOrder((Int32)cartao_rfid);
				codigo = (UInt32)IPAddress.NetworkToHostOrder((Int32)codigo);
			}
		}

		// COMM_CMD_GET_USR_INFO
		[Serializable]
		public struct packet_usr_pis_req
		{
			/// <summary>
			/// Carries only the two PIS halves, in the same order and joining scheme as
			/// packet_usr_info.
			/// </summary>
			public UInt32 pis_mais_sig;     // Tamanho = 4 bytes
			public UInt32 pis_menos_sig;    // Tamanho = 4 bytes

			public void hton()
			{
				pis_mais_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_mais_sig);
				pis_menos_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_menos_sig);
			}
		}

		// COMM_CMD_GET_TEMPLATE
		[Serializable]
		public struct packet_template
		{
			public UInt32 pis_mais_sig;     // Tamanho = 4 bytes
			public UInt32 pis_menos_sig;    // Tamanho = 4 bytes
			
			/// <summary>
			/// With the two 4-byte PIS halves, the fields total 8 + 4087 = 4095 bytes;
			/// Marshal.SizeOf rounds the struct up to a multiple of 4, giving 4096.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_TEMPLATE)]
			public byte[] template;

			/// <summary>
			/// Only the PIS halves are swapped; the template is an opaque byte array copied
			/// unchanged.
			/// </summary>
			public void hton()
			{
				pis_mais_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)pis_mais_sig);
				pis_menos_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)pis_menos_sig);
			}

			public void ntoh()
			{
				pis_mais_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_mais_sig);
				pis_menos_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)pis_menos_sig);
			}
		}
		#region Funcoes AFD

		// Find NSR
		[Serializable]
		public struct packet_afd_find_nsr_req
		{
			/// <summary>
			/// Swapped by hton before sending, like every other outgoing 32-bit field.
			/// </summary>
			public UInt32 nsr_inicial;

			public void hton()
			{
				nsr_inicial = (UInt32)IPAddress.HostToNetworkOrder((Int32)nsr_inicial);
			}
		}

		/// <summary>
		/// Fields total 4 + 4 + 2 + 2 = 12 bytes, with no padding.
		/// </summary>
		[Serializable]
		public struct packet_afd_find_nsr_resp
		{
			public UInt32 setor_max;
			public UInt32 setor;
			public UInt16 offset;
			public UInt16 tam_setor;

			public void ntoh()
			{
				setor_max = (UInt32)IPAddress.HostToNetworkOrder((Int32)setor_max);
				setor = (UInt32)IPAddress.HostToNetworkOrder((Int32)setor);
				offset = (UInt16)IPAddress.HostToNetworkOrder((Int16)offset);
				tam_setor = (UInt16)IPAddress.HostToNetworkOrder((Int16)tam_setor);
			}
		}

		/// <summary>
		/// Fields total 6 bytes, but Marshal.SizeOf pads the struct to 8 because of the 4-byte
		/// setor_ini, so RawSerialize produces 8 bytes.
		/// </summary>
		[Serializable]
		public struct packet_afd_get_req
		{
			public UInt32 setor_ini;
			public byte num_setores;
			public byte raw;	// deve ser sempre 0

			public void hton()
			{
				setor_ini = (UInt32)IPAddress.HostToNetworkOrder((Int32)setor_ini);
			}
		}
		#endregion

		# region Funcoes Config

		// Get / Set Net settings
		[Serializable]
		public struct packet_cfg_net
		{
			/// <summary>
			/// Only porta is multi-byte, so hton and ntoh touch just the port. The twelve address
			/// bytes stay in field order, one byte each, and the struct marshals to 14 bytes.
			/// </summary>
			public UInt16 porta;
			public byte ip0;
			public byte ip1;
			public byte ip2;
			public byte ip3;
			public byte gw0;
			public byte gw1;
			public byte gw2;
			public byte gw3;
			public byte nm0;
			public byte nm1;
			public byte nm2;
			public byte nm3;

			public void hton()
			{
				porta = (UInt16)IPAddress.HostToNetworkOrder((Int16)porta);
			}

			public void ntoh()
			{
				porta = (UInt16)IPAddress.NetworkToHostOrder((Int16)porta);
			}
		}

		// Get / Set Empregador
		[Serializable]
		public struct packet_empreg
		{
			public UInt32 CNPJ_CPF_mais_sig;     // Tamanho = 4 bytes
			public UInt32 CNPJ_CPF_menos_sig;    // Tamanho = 4 bytes
			public UInt32 CEI_mais_sig;			 // Tamanho = 4 bytes
			public UInt32 CEI_menos_sig;		 // Tamanho = 4 bytes

			/// <summary>
			/// Fields sum to 16 + 151 + 101 + 1 = 269 bytes; Marshal.SizeOf rounds this up to 272
			/// so the size is a multiple of the struct's 4-byte alignment.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_RAZAOSOCIAL)]
			private byte[] bytesRazao;		// Tamanho = 151 bytes
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TAM_ENDERECO)]
			private byte[] bytesEndereco;	// Tamanho = 101 bytes
			
			public byte tipo_doc;			// 1

			/// <summary>
			/// Joined from two halves in the same way as packet_usr_info.PIS; CEI below works the
			/// same way and likewise needs ntoh first.
			/// </summary>
			public ulong CNPJ_CPF
			{
				get
				{
					return ((ulong)CNPJ_CPF_mais_sig << 32) | CNPJ_CPF_menos_sig;
				}
			}

			public ulong CEI
			{
				get
				{
					return ((ulong)CEI_mais_sig << 32) | CEI_menos_sig;
				}
			}

			/// <summary>
			/// Follows the same read and write rules as NumeroSerial with a 151-byte limit.
			/// </summary>
			public string Razao
			{
				get
				{
					int i = 0;
					while (i < bytesRazao.Length)
					{
						if (bytesRazao[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return "";

					return s_Enc.GetString(bytesRazao, 0, i);
				}
				set
				{
					if (bytesRazao == null)
						bytesRazao = new byte[TAM_RAZAOSOCIAL];

					Array.Clear(bytesRazao, 0, TAM_RAZAOSOCIAL);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_RAZAOSOCIAL)
							Array.Copy(readBytes, bytesRazao, TAM_RAZAOSOCIAL);
						else
							Array.Copy(readBytes, bytesRazao, readBytes.Length);
					}
				}
			}

			/// <summary>
			/// Follows the same rules with a 101-byte limit.
			/// </summary>
			public string Endereco
			{
				get
				{
					int i = 0;
					while (i < bytesEndereco.Length)
					{
						if (bytesEndereco[i] == '\0')
							break;
						i++;
					}

					if (i == 0)
						return "";

					return s_Enc.GetString(bytesEndereco, 0, i);
				}
				set
				{
					if (bytesEndereco == null)
						bytesEndereco = new byte[TAM_ENDERECO];

					Array.Clear(bytesEndereco, 0, TAM_ENDERECO);

					if (value != null)
					{
						byte[] readBytes = s_Enc.GetBytes(value);

						if (readBytes.Length > TAM_ENDERECO)
							Array.Copy(readBytes, bytesEndereco, TAM_ENDERECO);
						else
							Array.Copy(readBytes, bytesEndereco, readBytes.Length);
					}
				}
			}

			public void hton()
			{
				CNPJ_CPF_mais_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)CNPJ_CPF_mais_sig);
				CNPJ_CPF_menos_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)CNPJ_CPF_menos_sig);
				CEI_mais_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)CEI_mais_sig);
				CEI_menos_sig = (UInt32)IPAddress.HostToNetworkOrder((Int32)CEI_menos_sig);
			}

			public void ntoh()
			{
				CNPJ_CPF_mais_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)CNPJ_CPF_mais_sig);
				CNPJ_CPF_menos_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)CNPJ_CPF_menos_sig);
				CEI_mais_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)CEI_mais_sig);
				CEI_menos_sig = (UInt32)IPAddress.NetworkToHostOrder((Int32)CEI_menos_sig);
			}
		}

		// Get / Set Time
		[Serializable]
		public struct packet_time
		{
			/// <summary>
			/// All six fields are single bytes, so there is no byte order to convert and hton and
			/// ntoh leave the struct unchanged. Ano can only hold 0 to 255.
			/// </summary>
			public byte Segundo;
			public byte Minuto ;
			public byte Hora ;
			public byte Dia ;
			public byte Mes ;
			public byte Ano ;
						
			public void hton()
			{
				
			}

			public void ntoh()
			{
				
			}
		}

		#endregion
		#region Struct extracao
		public struct packet_extr_tmpl_beg
		{
			/// <summary>
			/// Two 16-bit values take 4 bytes on the wire and are swapped by hton and ntoh.
			/// </summary>
			public UInt16 width;
			public UInt16 height;

			public void hton()
			{
				width = (UInt16)IPAddress.HostToNetworkOrder((Int16)width);
				height = (UInt16)IPAddress.HostToNetworkOrder((Int16)height);
			}

			public void ntoh()
			{
				width = (UInt16)IPAddress.NetworkToHostOrder((Int16)width);
				height = (UInt16)IPAddress.NetworkToHostOrder((Int16)height);
			}
		}

		public struct packet_result
		{
			/// <summary>
			/// Already signed, so these fields use the Int32 overloads directly, without casts.
			/// </summary>
			public Int32 result1;
			public Int32 result2;

			public void hton()
			{
				result1 = IPAddress.HostToNetworkOrder(result1);
				result2 = IPAddress.HostToNetworkOrder(result2);
			}

			public void ntoh()
			{
				result1 = IPAddress.NetworkToHostOrder(result1);
				result2 = IPAddress.NetworkToHostOrder(result2);
			}
		}
		#endregion
		#endregion		// #Defines

		#region Comunicacao rep/pc
		/// <summary>
		/// Every value fits in 16 bits, so each can be cast to a UInt16 field such as
		/// packet_head.cmd. The last three are single bits, apart from the 0x0100 to 0x0380 range
		/// of the other codes.
		/// </summary>
		public enum Commands
		{
			CMD_START					= 0x0100,
			CMD_EXIT				= 0x0101,
			CMD_GET_INFO					= 0x0200,
			CMD_GET_NET_CFG			= 0x0210,
			CMD_SET_NET_CFG			= 0x0211,
			CMD_GET_HVERAO_CFG			= 0x0220, 
			CMD_SET_HVERAO_CFG			= 0x0221,
			CMD_GET_EMPREG				= 0x0230,
			CMD_SET_EMPREG				= 0x0231,
			CMD_GET_TIME				= 0x0240,
			CMD_SET_TIME				= 0x0241,
			CMD_GET_USR_LIST			= 0x0300,
			CMD_GET_USR_LIST_NDIG		= 0x0301,
			CMD_GET_USR_INFO			= 0x0310,
			CMD_CREATE_UPDATE_USER			= 0x0320,
			CMD_CREATE_UPDATE_TEMPLATE			= 0x0330,	
			CMD_GET_USR_TEMPLATE			= 0x0331,
			CMD_DELETE_USER_TEMPLATES			= 0x0332,
			COMM_CMD_STORE_USR_TMPL			= 0x0333,
			COMM_CMD_LOAD_USR_TMPL			= 0x0334,
			CMD_DELETE_USER				= 0x0340,
			CMD_AFD_FIND_NSR			= 0x0351,
			CMD_AFD_GET_SETORES				= 0x0352,
			CMD_EXTRACT_TMPL_BEGIN			= 0x0360,	
			CMD_EXTRACT_TMPL_DATA			= 0x0361,
			CMD_JOIN_TEMPLATES			= 0x0362,
			COMM_CMD_GET_PARAMS				= 0x0370,
			COMM_CMD_SET_PARAMS				= 0x0371,
			CMD_REMOVE_ADMINS			= 0x0380,
			CMD_GOOD_INPUT						= 0x1000,
			CMD_ERROR_INPUT					= 0x2000,
			CMD_REP_NOT_IDLE					= 0x4000
		}

		// Get / Set Horario de verao
		[Serializable]
		public struct packet_cfg_hverao
		{
			/// <summary>
			/// Six single bytes; with no multi-byte field, the struct has no hton or ntoh.
			/// </summary>
			public byte HVeraoIDia;
			public byte HVeraoIMes;
			public byte HVeraoIAno;
			public byte HVeraoFDia;
			public byte HVeraoFMes;
			public byte HVeraoFAno;
		}

		public struct packet_extr_tmpl_join
		{
			/// <summary>
			/// Three 1300-byte arrays are marshaled back to back, 3900 bytes in all, with no
			/// integer fields to swap.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1300)]
			public byte[] tmpl1;
			
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1300)]
			public byte[] tmpl2;
			
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1300)]
			public byte[] tmpl3;
		}
		#endregion		// Comunicacao rep/pc

		#region Funcoes estaticas
		/// <summary>
		/// Allocates a buffer of the marshaled size and pins it, so the garbage collector cannot
		/// move it while StructureToPtr writes through its address. The finally block unpins it
		/// even if marshaling throws. Padding from Marshal.SizeOf is included, for example 8 bytes
		/// for packet_afd_get_req. Byte order is left as the struct holds it, so hton must be
		/// called first.
		/// </summary>
		public static byte[] RawSerialize(Object anything)
		{
			byte[] rawDatas = new byte[Marshal.SizeOf(anything)];
			GCHandle gch = GCHandle.Alloc(rawDatas, GCHandleType.Pinned);
			try
			{
				IntPtr pbyte = gch.AddrOfPinnedObject();
				// Passes false because the freshly allocated buffer holds no earlier structure to
				// free.
				Marshal.StructureToPtr(anything, pbyte, false);
			}
			finally
			{
				gch.Free();
			}
			return rawDatas;
		}

		/// <summary>
		/// Rejects a null buffer or one shorter than the marshaled size, then builds a new boxed
		/// struct from its first SizeOf(t) bytes; any bytes beyond that are ignored. The caller
		/// unboxes the result into a local and calls ntoh on that copy.
		/// </summary>
		public static Object ReadStruct(byte[] buffer, Type t)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (buffer.Length < Marshal.SizeOf(t))
				throw new ArgumentException("Buffer too small for " + t.Name, "buffer");

			GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			Object any = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), t);
			gch.Free();
			return any;
		}
		#endregion

		/// <summary>
		/// Windows-1252 uses one byte per character, so each text field's byte limit equals its
		/// character limit. Characters the code page lacks are replaced by a fallback character
		/// when encoding.
		/// </summary>
		private static Encoding s_Enc = Encoding.GetEncoding(1252);
	}
}
