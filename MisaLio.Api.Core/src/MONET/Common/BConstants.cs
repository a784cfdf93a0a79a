/*
 * Holds the byte values of the message format. These cover framing bytes, header protocol and
 * message identifiers, header flag bits, field and subfield identifiers, ASCII character codes,
 * timeouts and the transaction types. BMessage frames each message between MSG_STX and MSG_ETX and
 * writes MSG_FS before every top-level field. Parsing splits a composite field's content on
 * MSG_GS. Each field class writes its identifier byte followed by its value as ASCII text.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Common
{
    public class BConstants
    {
        /** epos protokoll protokoll azonositó */
        public const byte MSG_STX = 0x02;

        /// <summary>
        /// Last byte of every framed message: BMessage.Parse rejects input whose final byte
        /// differs, and ToBytes appends it after the last field.
        /// </summary>
        public const byte MSG_ETX = 0x03;
        /// <summary>
        /// Precedes each top-level field in BMessage.ToBytes and is the delimiter Parse splits the
        /// field area on; Split drops the empty runs between consecutive separators.
        /// </summary>
        public const byte MSG_FS = 0x1C;
        /// <summary>
        /// When the byte right after a field's identifier equals this one, ParseFids treats the
        /// rest of the field as subfields separated by this byte.
        /// </summary>
        public const byte MSG_GS = 0x1D;

        /** kommunikaciot inicializalo uzenet */
        public const byte HDR_PROTOCOL_ID_B = 0x42;

        public const byte HDR_PROTOCOL_ID_N = 0x4E;

        /** uzenet fajta azonositinak konstansai */
        public const byte HDR_MESSAGE_ID_ACT = 0x30;

        /// <summary>
        /// The message identifiers are the ASCII digits '0' to '4', the same bytes as CH_0 to CH_4.
        /// </summary>
        public const byte HDR_MESSAGE_ID_TRX_REQ = 0x31;
        public const byte HDR_MESSAGE_ID_TRX_RES = 0x32;
        public const byte HDR_MESSAGE_ID_TIC_REQ = 0x33;
        public const byte HDR_MESSAGE_ID_TIC_RES = 0x34;

        /** uzenet flag-ek */
        public const ushort HDR_FLAGS_SIGN = 0x0001;

        /// <summary>
        /// Each flag is a distinct single bit of a 16-bit word, so flags combine with bitwise OR
        /// and are tested with AND.
        /// </summary>
        public const ushort HDR_FLAGS_TICKET = 0x0002;

        public const ushort HDR_FLAGS_EX_PROGRESS = 0x0200;

        public const ushort HDR_FLAGS_TOKEN = 0x0400;

        public const ushort HDR_FLAGS_OFFLINE_DATA = 0x0800;

        public const ushort HDR_FLAGS_USER_ID = 0x1000;

        public const ushort HDR_FLAGS_KEEP_ALIVE = 0x2000;

        public const ushort HDR_FLAGS_SPLIT_SALE = 0x4000;

        public const ushort HDR_FLAGS_CONFIRM = 0x8000;

        /** mezo azonositok */
        public const byte FID_ID_AMOUNT_1 = 0x42;
        /// <summary>
        /// Field identifiers are single bytes written right before the field's ASCII value. Several
        /// top-level ids share a byte with a subfield id (0x50, 0x53, 0x54, 0x67). BMessage keeps
        /// them apart: GetFid looks only at top-level non-composite fields, and subfields are
        /// reached only through their composite.
        /// </summary>
        public const byte FID_ID_AMOUNT_2 = 0x43;
        public const byte FID_ID_ALTERNATE_ID = 0x44;

        public const byte FID_ID_APPROVAL_CODE = 0x46;
        public const byte FID_ID_CURRENCY_CODE = 0x45;
        public const byte FID_ID_CARD_BRAND = 0x4A;
        public const byte FID_ID_BALANCE = 0x4C;

        public const byte FID_ID_PAN = 0x50;
        public const byte FID_ID_RESPONSE_CODE = 0x52;
        public const byte FID_ID_INVOICE_NUMBER_1 = 0x53;
        public const byte FID_ID_TRANSACTION_TYPE = 0x54;
        public const byte FID_ID_COUVERT = 0x62;
        public const byte FID_ID_SEQ_ID = 0x69;
        public const byte FID_ID_SERVER_MSG = 0x67;
        public const byte FID_ID_TOTALS_B1 = 0x6C;
        public const byte FID_ID_TOTALS_B2 = 0x6D;
        public const byte FID_ID_CARD_TOKEN = 0x31;

        /** alfezo azonositok */
        public const byte SUBFID_ID_PARTIAL_APPROVEMENT = 0x50;

        /// <summary>
        /// Subfield identifiers only have meaning inside a composite field such as COMFID_ID_NINE,
        /// which BMessage uses as the container for invoice number 2 and partial approvement.
        /// </summary>
        public const byte SUBFID_ID_PREAUTH_DATA = 0x70;
        public const byte SUBFID_ID_INVOICE_NUMBER_2 = 0x53;
        public const byte SUBFID_ID_TICKET_LINE = 0x54;
        public const byte SUBFID_ID_TICKET_TYPE = 0x74;
        public const byte SUBFID_ID_TRANSACTION_NAME = 0x79;
        public const byte SUBFID_ID_OFFSET_TRANSACTION_DATA = 0x58;
        public const byte SUBFID_ID_TRANSACTON_DATA = 0x78;
        public const byte SUBFID_ID_GASTRO_DATA = 0x47;

        public const byte SUBFID_ID_PROGRESS_STATUS = 0x67;

        /** kompozit mezo azonositok  */
        public const byte COMFID_ID_NINE = 0x39;

        /// <summary>
        /// ASCII code of each character, equal to the character cast to byte, for building or
        /// comparing text content byte by byte.
        /// </summary>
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
        /// <summary>
        /// 126 is also the upper bound of the printable range in BMessage.ToString, which shows
        /// higher bytes and those below 32 as dots.
        /// </summary>
        public const byte CH_TILDA = 126; // ~

        public const ushort DEFAULT_CRC = 0xA5A5;

        // Timeouts

        public const int ACK_TIMEOUT = 10000;
        public const int RECV_TIMEOUT = 60000;
        public const int CONN_TIMEOUT = 15000;

        // Model

        public enum Transaction : int
        {
            /// <summary>
            /// The numeric values, not the declaration order, are what BTransactionTypeFid writes,
            /// and the members here are not in numeric order. Any new member needs a distinct value
            /// that fits two digits to keep the written width.
            /// </summary>
            NORMAL_PURCHASE = 0,
            PURCHASE_WITH_CASHBACK = 8,
            MERCHANDISE_RETURN = 4,
            REVERSAL = 10,
            CLOSE_TOTALS = 60,
            HANDSHAKE = 95,
            GET_APP_INFO = 80,
            PASSIVATE = 81,
            GET_LAST_TRAN = 82,
            TMS_CALL = 90
        }
    }
}
