/*
 * Reads and writes the fixed-width message header: two raw bytes for protocol and message id, then
 * ASCII text fields for version, terminal id, timestamp, flags and length, with the numbers in
 * hexadecimal. Parse and ToBytes share the same layout, so values round-trip as long as every text
 * field has its expected width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Extensions;


namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public class BHeader
    {
        /// <summary>
        /// Byte offsets into the header: each field starts where the previous one ends, so changing
        /// a length means shifting every later offset.
        /// </summary>
        const int PROTOCOL_ID_OFFSET = 0;
        const int MESSAGE_ID_OFFSET = 1;
        const int VERSION_OFFSET = 2;
        const int VERSION_LENGTH = 2;
        const int TERMINAL_ID_OFFSET = 4;
        const int TERMINAL_ID_LENGTH = 8;
        const int DATE_OFFSET = 12;
        const int DATE_LENGTH = 12;
        const int FLAGS_OFFSET = 24;
        const int FLAGS_LENGTH = 4;
        const int LENGTH_OFFSET = 28;
        const int LENGTH_LENGTH = 4;

        /// <summary>
        /// Expects at least 32 bytes. Version, flags and length are hex text, so version bytes "0A"
        /// parse to 10 and length "012C" parses to 300.
        /// </summary>
        public static BHeader Parse(byte[] bytes)
        {
            return new BHeader()
            {
                ProtocolId = (ProtocolId)bytes[PROTOCOL_ID_OFFSET],
                MessageId = (MessageId)bytes[MESSAGE_ID_OFFSET],
                Version = byte.Parse(Encoding.ASCII.GetString(bytes.Range(VERSION_OFFSET, VERSION_LENGTH)), NumberStyles.HexNumber),
                TerminalId = Encoding.ASCII.GetString(bytes.Range(TERMINAL_ID_OFFSET, TERMINAL_ID_LENGTH)),
                Date = DateTime.ParseExact(Encoding.ASCII.GetString(bytes.Range(DATE_OFFSET, DATE_LENGTH)), "yyMMddHHmmss", null),
                Flags = (Flags)ushort.Parse(Encoding.ASCII.GetString(bytes.Range(FLAGS_OFFSET, FLAGS_LENGTH)), NumberStyles.HexNumber),
                Length = ushort.Parse(Encoding.ASCII.GetString(bytes.Range(LENGTH_OFFSET, LENGTH_LENGTH)), NumberStyles.HexNumber)
            };
        }

        public ProtocolId ProtocolId { get; set; }
        public MessageId MessageId { get; set; }
        public byte Version { get; set; }
        public string TerminalId { get; set; }
        public DateTime Date { get; set; }
        public Flags Flags { get; set; }
        public ushort Length { get; set; }

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>() {
                (byte)ProtocolId,
                (byte)MessageId
            };
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X2}", Version)));
            // Written without padding, so TerminalId must be exactly 8 ASCII characters or every
            // later field shifts against the offsets Parse uses.
            bytes.AddRange(Encoding.ASCII.GetBytes(TerminalId));
            bytes.AddRange(Encoding.ASCII.GetBytes(Date.ToString("yyMMddHHmmss")));
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", (ushort)Flags)));
            // Length is written as four uppercase hex digits, so 300 becomes "012C", which matches
            // the HexNumber parse.
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", Length)));
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", BConstants.DEFAULT_CRC))); // Dummy FNC section
            return bytes.ToArray();
        }
        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }
    }
}
