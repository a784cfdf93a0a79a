/*
 * Gathers the framing bytes, field ids, error numbers, timeouts and transaction codes that GPE
 * framing and message code share. The nested classes Delimiter, Length and Fid re-expose selected
 * constants under shorter names. Both names compile to the same value, so editing a base constant
 * changes its alias too. Framing bytes are ASCII control codes, while header, field and character
 * constants are ASCII letters and digits cast to byte.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Common
{
	public class GpeConstants
	{
		//Global constants
		public const byte MSG_STX = 0x02;
		/// <summary>
		/// GpeTcpChannel's Read stops at the first ETX byte after STX, so this byte must not appear
		/// inside a frame's payload.
		/// </summary>
		public const byte MSG_ETX = 0x03;
		/// <summary>
		/// FS and GS separate fields. If they are split with GpeArrayExtension.Split, adjacent
		/// separators produce no empty element.
		/// </summary>
		public const byte MSG_FS = 0x1C;
		public const byte MSG_GS = 0x1D;
		public const byte MSG_SPC = 0x20;
		public const byte MSG_CR = 0x0D;
		public const byte MSG_LF = 0x0A;

		//Header constants
		public const byte HDR_PROTOCOL_ID_B = (byte)'B';
		/// <summary>
		/// Equals MessageId.Standard (0x30), and HDR_MESSAGE_ID_DM equals MessageId.DeviceMessage
		/// (0x32).
		/// </summary>
		public const byte HDR_MESSAGE_ID_STD = (byte)'0';
		public const byte HDR_MESSAGE_ID_DM = (byte)'2';

		//Fids constants
		public const byte FID_ID_AMOUNT = (byte)'B';
		/// <summary>
		/// Each field id is one ASCII letter and case matters: TRN_ID is lowercase 'n', while the
		/// others are uppercase.
		/// </summary>
		public const byte FID_ID_TRANSACTION_TYPE = (byte)'T';
		public const byte FID_ID_APPROVAL_CODE = (byte)'F';
		public const byte FID_ID_PAN = (byte)'P';
		public const byte FID_ID_RESPONSE_CODE = (byte)'R';
		public const byte FID_ID_INVOICE_NUMBER = (byte)'S';
		public const byte FID_ID_CURRENCY_CODE = (byte)'I';
		public const byte FID_ID_TRN_ID = (byte)'n';
		public const byte FID_ID_CARD_BRAND = (byte)'J';

		// Names the message code reads, standing for the constants above
		public const byte STX = MSG_STX;
		public const byte ETX = MSG_ETX;

		public static class Delimiter
		{
			public const byte PRIMITIVE = MSG_FS;
			public const byte GROUP = MSG_GS;
		}

		public static class Length
		{
			// GpeHeader's fixed layout
			public const int HEADER = 36;
		}

		/// <summary>
		/// Alias names for the FID_ID_* letters. TRANSACTION_ID is the one whose name differs from
		/// its source (TRN_ID).
		/// </summary>
		public static class Fid
		{
			public const byte AMOUNT = FID_ID_AMOUNT;
			public const byte TRANSACTION_TYPE = FID_ID_TRANSACTION_TYPE;
			public const byte APPROVAL_CODE = FID_ID_APPROVAL_CODE;
			public const byte PAN = FID_ID_PAN;
			public const byte RESPONSE_CODE = FID_ID_RESPONSE_CODE;
			public const byte INVOICE_NUMBER = FID_ID_INVOICE_NUMBER;
			public const byte CURRENCY_CODE = FID_ID_CURRENCY_CODE;
			public const byte TRANSACTION_ID = FID_ID_TRN_ID;
			public const byte CARD_BRAND = FID_ID_CARD_BRAND;
		}

		//ASCII constants
		public const byte CH_0 = (byte)'0';
		public const byte CH_1 = (byte)'1';
		public const byte CH_2 = (byte)'2';
		public const byte CH_3 = (byte)'3';
		public const byte CH_4 = (byte)'4';
		public const byte CH_5 = (byte)'5';
		public const byte CH_6 = (byte)'6';
		public const byte CH_7 = (byte)'7';
		public const byte CH_8 = (byte)'8';
		public const byte CH_9 = (byte)'9';
		public const byte CH_A = (byte)'A';
		public const byte CH_B = (byte)'B';
		public const byte CH_C = (byte)'C';
		public const byte CH_D = (byte)'D';
		public const byte CH_E = (byte)'E';
		public const byte CH_F = (byte)'F';
		public const byte CH_G = (byte)'G';
		public const byte CH_H = (byte)'H';
		public const byte CH_I = (byte)'I';
		public const byte CH_J = (byte)'J';
		public const byte CH_K = (byte)'K';
		public const byte CH_L = (byte)'L';
		public const byte CH_M = (byte)'M';
		public const byte CH_N = (byte)'N';
		public const byte CH_O = (byte)'O';
		public const byte CH_P = (byte)'P';
		public const byte CH_Q = (byte)'Q';
		public const byte CH_R = (byte)'R';
		public const byte CH_S = (byte)'S';
		public const byte CH_T = (byte)'T';
		public const byte CH_U = (byte)'U';
		public const byte CH_V = (byte)'V';
		public const byte CH_W = (byte)'W';
		public const byte CH_X = (byte)'X';
		public const byte CH_Y = (byte)'Y';
		public const byte CH_Z = (byte)'Z';

		/// <summary>
		/// Lowercase letters sit 0x20 above uppercase, e.g. CH_a is 0x61 and CH_A is 0x41.
		/// </summary>
		public const byte CH_a = (byte)'a';
		public const byte CH_b = (byte)'b';
		public const byte CH_c = (byte)'c';
		public const byte CH_d = (byte)'d';
		public const byte CH_e = (byte)'e';
		public const byte CH_f = (byte)'f';
		public const byte CH_g = (byte)'g';
		public const byte CH_h = (byte)'h';
		public const byte CH_i = (byte)'i';
		public const byte CH_j = (byte)'j';
		public const byte CH_k = (byte)'k';
		public const byte CH_l = (byte)'l';
		public const byte CH_m = (byte)'m';
		public const byte CH_n = (byte)'n';
		public const byte CH_o = (byte)'o';
		public const byte CH_p = (byte)'p';
		public const byte CH_q = (byte)'q';
		public const byte CH_r = (byte)'r';
		public const byte CH_s = (byte)'s';
		public const byte CH_t = (byte)'t';
		public const byte CH_u = (byte)'u';
		public const byte CH_v = (byte)'v';
		public const byte CH_w = (byte)'w';
		public const byte CH_x = (byte)'x';
		public const byte CH_y = (byte)'y';
		public const byte CH_z = (byte)'z';

		public const byte CH_SPACE = (byte)' ';
		public const byte CH_TILDA = (byte)'~';
		
		//Error constants
		public const short ERR_ID_MSG_FORMAT_INVALID = 103;
		/// <summary>
		/// These are plain numbers, not ASCII bytes like the constants above.
		/// </summary>
		public const short ERR_ID_CRC_INVALID = 106;
		public const short ERR_ID_BUSY = 108;

		//Default global constants
		public const ushort DEFAULT_CRC = 0xA5A5;
		public const int ACK_TIMEOUT = 15000; //timeout in milliseconds to wait for a ACK
		public const int RECV_TIMEOUT = 60 * 1000; // timeout in milliseconds to wait for response from server
		/// <summary>
		/// GpeTcpChannel.Open passes this value to Wait. 15 * 1000 is the same span as
		/// ACK_TIMEOUT's 15000, and RECV_TIMEOUT is four times longer at 60000.
		/// </summary>
		public const int CONN_TIMEOUT = 15 * 1000; // timeout in milliseconds to wait for connection to be established

		/// <summary>
		/// Members carry fixed numeric codes that do not follow declaration order; HANDSHAKE (13)
		/// comes after SUB_TOTALS (65). GpeTransactionTypeFid converts a member through short, so
		/// REVERSAL is handled as the number 10. A parsed number that has no member still casts to
		/// Transaction without error.
		/// </summary>
		public enum Transaction
		{
			NORMAL_PURCHASE = 0,
			MERCHANDISE_RETURN = 4,
			REVERSAL = 10,
			CLOSE_TOTALS = 60,
			SUB_TOTALS = 65,
			HANDSHAKE = 13,
			GET_LAST_TRAN = 17,
			TMS_CONNECT = 14,
		}
	}
}
