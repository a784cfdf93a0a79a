/*
 * Reads and writes the fixed-layout message header: two raw bytes for protocol and message id,
 * then ASCII fields for version, terminal id, timestamp, flags, body length and CRC. Parse and
 * ToBytes use the same order and widths, so a header with an eight-character terminal id
 * round-trips, apart from time below one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using MisaLio.Api.Core.Services.Terminal.GPE.Extensions;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public class GpeHeader
    {
        /// <summary>
        /// Offsets count from the first header byte, after STX. Each field starts where the
        /// previous one ends, so the header spans 36 bytes.
        /// </summary>
        private const int PROTOCOL_ID_OFFSET = 0;
        private const int MESSAGE_ID_OFFSET = 1;
        private const int VERSION_OFFSET = 2;
        private const int VERSION_LENGTH = 2;
        private const int TERMINAL_ID_OFFSET = 4;
        private const int TERMINAL_ID_LENGTH = 8;
        private const int DATE_OFFSET = 12;
        private const int DATE_LENGTH = 12;
        private const int FLAGS_OFFSET = 24;
        private const int FLAGS_LENGTH = 4;
        private const int LENGTH_OFFSET = 28;
        private const int LENGTH_LENGTH = 4;
        private const int CRC16_OFFSET = 32;
        private const int CRC16_LENGTH = 4;

        public static GpeHeader Parse(byte[] bytes)
        {
            try
            {
                // 4.2.3.3.1. Header
                return new GpeHeader
                {
                    ProtocolId = (ProtocolId)bytes[PROTOCOL_ID_OFFSET],
                    MessageId = (MessageId)bytes[MESSAGE_ID_OFFSET],
                    Version = byte.Parse(Encoding.ASCII.GetString(bytes.Range(VERSION_OFFSET, VERSION_LENGTH)), NumberStyles.HexNumber),
                    TerminalId = Encoding.ASCII.GetString(bytes.Range(TERMINAL_ID_OFFSET, TERMINAL_ID_LENGTH)),
                    Date = DateTime.ParseExact(Encoding.ASCII.GetString(bytes.Range(DATE_OFFSET, DATE_LENGTH)), "yyMMddHHmmss", null),
                    Flags = ushort.Parse(Encoding.ASCII.GetString(bytes.Range(FLAGS_OFFSET, FLAGS_LENGTH)), NumberStyles.HexNumber),
                    Length = ushort.Parse(Encoding.ASCII.GetString(bytes.Range(LENGTH_OFFSET, LENGTH_LENGTH)), NumberStyles.HexNumber),
                    Crc16 = ushort.Parse(Encoding.ASCII.GetString(bytes.Range(CRC16_OFFSET, CRC16_LENGTH)), NumberStyles.HexNumber)
                };
            }
            catch (Exception ex)
            {
                // Wraps any failure, such as non-hex digits or an invalid date, so callers see the
                // single INVALID_HEADER code with the cause as the inner exception.
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.INVALID_HEADER, ex);
            }
        }

        public ProtocolId ProtocolId { get; set; }

        public MessageId MessageId { get; set; }

        /// <summary>
        /// Written and read as two hex digits: 1 is "01" and 26 is "1A".
        /// </summary>
        public byte Version { get; set; }
        
        /// <summary>
        /// Must be eight ASCII characters, because ToBytes writes it without padding or cutting and
        /// any other length moves every later field.
        /// </summary>
        public string TerminalId { get; set; }

        /// <summary>
        /// Carried as yyMMddHHmmss, so seconds are the finest unit kept.
        /// </summary>
        public DateTime Date { get; set; }

        public ushort Flags { get; set; }

        /// <summary>
        /// Body byte count as GpeMessage.UpdateLength sets it: one FS plus the field bytes for each
        /// field.
        /// </summary>
        public ushort Length { get; set; }

        /// <summary>
        /// Also read by GpeMessage.Type: DEFAULT_CRC means confirmation and zero means activity.
        /// </summary>
        public ushort Crc16 { get; set; }

        public byte[] ToBytes()
        {
            var bytes = new List<byte>
            {
                // 4.2.3.3.1. Header
                (byte)this.ProtocolId,
                (byte)this.MessageId,
            };

            // The X formats give uppercase hex with a fixed minimum width, which matches the
            // HexNumber parse.
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X2}", Version)));
            bytes.AddRange(Encoding.ASCII.GetBytes(TerminalId));
            bytes.AddRange(Encoding.ASCII.GetBytes(Date.ToString("yyMMddHHmmss")));
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", Flags)));
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", Length)));
            bytes.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", Crc16)));

            return bytes.ToArray();
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }
    }
}
