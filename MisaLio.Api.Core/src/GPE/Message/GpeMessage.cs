/*
 * Frames, parses and builds terminal messages laid out as STX, then the header, then fields each
 * led by an FS byte, then ETX. Parse checks the framing, reads the header and splits the body into
 * fields, descending into GS-separated sub-fields for composites. It then compares the header CRC
 * with one recomputed from the parsed fields. Builders start from a header with protocol B, the
 * standard message id and version 1. Each field added or changed through the setters recomputes
 * the header's Length and Crc16, so ToBytes stays consistent.
 */
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Extensions;
using MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public class GpeMessage
    {
        /// <summary>
        /// Exposed by reference through Header; the header setters and field changes all write into
        /// this object.
        /// </summary>
        private GpeHeader header;
        /// <summary>
        /// Top-level fields in send order; ToBytes, ComputeCrc and UpdateLength all walk it the
        /// same way.
        /// </summary>
        private IList<GpeFid> fids;

        /// <summary>
        /// Rejects input with GpeMessageParseException, checked in this order: too short, no STX,
        /// no ETX, bad header, blank terminal id, bad fields, CRC mismatch.
        /// </summary>
        public static GpeMessage Parse(byte[] bytes)
        {
            // 4.2.2. Message structure
            if (bytes.Length < 2)
            {
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.EMPTY_MSG);
            }

            if (bytes[0] != GpeConstants.STX)
            {
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.STX_MISSING);
            }

            if (bytes[bytes.Length - 1] != GpeConstants.ETX)
            {
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.ETX_MISSING);
            }

            // The header slice starts right after STX.
            var header = GpeHeader.Parse(bytes.Range(1, GpeConstants.Length.HEADER));

            // Whitespace counts as missing, so a terminal id of eight spaces, as
            // CreateTransactionMessage sets, is rejected here.
            if (string.IsNullOrWhiteSpace(header.TerminalId))
            {
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.TERMINALID_MISSING);
            }

            // skip STX, HEADER and ETX.
            var fids = ParseFids(bytes.Range(1 + GpeConstants.Length.HEADER, bytes.Length - GpeConstants.Length.HEADER - 2), GpeConstants.Delimiter.PRIMITIVE);

            // Runs only after every field has parsed, so a malformed body reports INVALID_FIDS
            // rather than CRC_INVALID.
            ValidateMessageCrc(header, fids);

            return new GpeMessage(header, fids);
        }

        /// <summary>
        /// Splits on the given delimiter and treats each piece as an id byte plus a value.
        /// compositeId is set only in the recursive call, and it makes the factory build
        /// GpeDefaultFid sub-fields.
        /// </summary>
        private static List<GpeFid> ParseFids(byte[] buffer, byte delimiter, byte? compositeId = null)
        {
            try
            {
                var fids = new List<GpeFid>();
                var fidBuffers = buffer.Split(delimiter);

                foreach (var fidBuffer in fidBuffers)
                {
                    // A piece with fewer than two bytes fails on the index check below and ends up
                    // as INVALID_FIDS.
                    byte id = fidBuffer[0];

                    // primitive FID
                    if (fidBuffer[1] != GpeConstants.Delimiter.GROUP)
                    {
                        // Primitive: everything after the id byte is the raw value, kept as
                        // received.
                        var fid = GpeFidFactory.CreatePrimitive(id, compositeId, fidBuffer.Range(1));
                        fids.Add(fid);
                    }
                    // composite FID
                    else
                    {
                        // Composite: the bytes after the id begin with GS, and they are parsed
                        // again with GS as the delimiter and this id as compositeId.
                        var fid = GpeFidFactory.CreateComposite(id, ParseFids(fidBuffer.Range(1), GpeConstants.Delimiter.GROUP, id));
                        fids.Add(fid);
                    }
                }

                return fids;
            }
            catch (Exception ex)
            {
                // Failures from a nested call are already INVALID_FIDS and get wrapped once more
                // here.
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.INVALID_FIDS, ex);
            }
        }

        /// <summary>
        /// A message with no fields passes when its CRC is 0 or DEFAULT_CRC, the values Type maps
        /// to activity and confirmation. In every other case the recomputed CRC must match.
        /// </summary>
        private static void ValidateMessageCrc(GpeHeader header, List<GpeFid> fids)
        {
            // without FIDs, "0000" or "A5A5" (0x0000 or 0xA5A5) are accepted as valid
            if (fids.Count == 0)
            {
                if (header.Crc16 == 0 || header.Crc16 == GpeConstants.DEFAULT_CRC)
                {
                    return;
                }
            }

            var msgCrc = header.Crc16;
            var computedCrc = ComputeCrc(fids);
            if (msgCrc != computedCrc)
            {
                throw new GpeMessageParseException(GpeMessageParseException.ErrorCode.CRC_INVALID);
            }
        }

        /// <summary>
        /// Covers FS plus the field bytes for each field, the same bytes that ToBytes writes
        /// between the header and ETX; the header is outside the CRC. On parse it works from
        /// re-serialized fields, and primitives keep their raw bytes, so they reproduce what was
        /// read.
        /// </summary>
        private static ushort ComputeCrc(IList<GpeFid> fids)
        {
            var data = new List<byte>();
            foreach (var fid in fids)
            {
                data.Add(GpeConstants.Delimiter.PRIMITIVE);
                data.AddRange(fid.ToBytes());
            }
            return Crc16Ccitt.Compute(data.ToArray());
        }

        /// <summary>
        /// The terminal id is eight spaces, and Crc16 and Length stay 0 until a field is added, so
        /// Type reports Activity until then.
        /// </summary>
        public static GpeMessage CreateTransactionMessage()
        {
            return new GpeMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.Standard)
                .SetVersion(1)
                .SetTerminalId(new string(' ', 8))
                .SetDate(DateTime.Now);
        }

        public static GpeMessage CreateConfirmationMessage(string terminalId)
        {
            var msg = new GpeMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.Standard)
                .SetVersion(1)
                .SetTerminalId(terminalId)
                .SetDate(DateTime.Now);

            // Set after the header is built so that Type reports Confirmation. Adding or changing
            // a field afterwards recomputes Crc16 and loses that marker.
            msg.Header.Crc16 = GpeConstants.DEFAULT_CRC;

            return msg;
        }

        /// <summary>
        /// A null terminal id falls back to eight spaces. Adding the response code computes Length
        /// and Crc16, so Type reports Transaction unless the CRC equals 0 or DEFAULT_CRC.
        /// </summary>
        public static GpeMessage CreateErrorMessage(string terminalId, Int16 errorCode)
        {
            return new GpeMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.Standard)
                .SetVersion(1)
                .SetTerminalId(terminalId ?? new string(' ', 8))
                .SetDate(DateTime.Now)
                .SetResponseCode(errorCode);
        }

        /// <summary>
        /// The header starts with Crc16 at 0 and TerminalId null, and ToBytes cannot encode a null
        /// TerminalId, so it must be set first.
        /// </summary>
        public GpeMessage()
        {
            this.header = new GpeHeader();
            this.fids = new List<GpeFid>();
        }

        /// <summary>
        /// Used by Parse: the list is kept as given, and the header's Length and Crc16 are taken as
        /// received, not recomputed.
        /// </summary>
        public GpeMessage(GpeHeader header, List<GpeFid> fids)
        {
            this.header = header;
            this.fids = fids;
        }

        /// <summary>
        /// Writes the header values as they stand; only the setters that touch fields refresh
        /// Length and Crc16 beforehand.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(GpeConstants.STX);
            bytes.AddRange(this.header.ToBytes());
            foreach (var fid in this.fids)
            {
                bytes.Add(GpeConstants.Delimiter.PRIMITIVE);
                bytes.AddRange(fid.ToBytes());
            }
            bytes.Add(GpeConstants.ETX);
            return bytes.ToArray();
        }

        /// <summary>
        /// Goes by the header CRC value only, not by which fields are present.
        /// </summary>
        public MessageType Type
        {
            get
            {
                if (header.Crc16 == GpeConstants.DEFAULT_CRC)
                    return MessageType.Confirmation;

                if (header.Crc16 == 0)
                    return MessageType.Activity;

                return MessageType.Transaction;
            }
        }


        public GpeHeader Header { get { return header; } }
        public decimal? Amount
        {
            get
            {
                // Each getter below follows this pattern: it returns null when no top-level
                // primitive has the id, otherwise it casts to the typed class and parses the
                // bytes, which can throw on malformed digits.
                var fid = GetFid(GpeConstants.Fid.AMOUNT);
                if (fid == null)
                    return null;
                return ((GpeAmountFid)fid).GetValue();
            }
        }

        public string InvoiceNumber
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.INVOICE_NUMBER);
                if (fid == null)
                    return null;
                return ((GpeInvoiceNumberFid)fid).GetValue();
            }
        }

        public string ApprovalCode
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.APPROVAL_CODE);
                if (fid == null)
                    return null;
                return ((GpeApprovalCodeFid)fid).GetValue();
            }
        }

        public Currency? CurrencyCode
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.CURRENCY_CODE);
                if (fid == null)
                    return null;
                return ((GpeCurrencyCodeFid)fid).GetValue();
            }
        }

        public string CardBrand
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.CARD_BRAND);
                if (fid == null)
                    return null;
                return ((GpeCardBrandFid)fid).GetValue();
            }
        }

        public string PAN
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.PAN);
                if (fid == null)
                    return null;
                return ((GpePanFid)fid).GetValue();
            }
        }

        public long? TransactionId
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.TRANSACTION_ID);
                if (fid == null)
                    return null;
                return ((GpeTransactionIdFid)fid).GetValue();
            }
        }

        public Int16? ResponseCode
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.RESPONSE_CODE);
                if (fid == null)
                    return null;
                return ((GpeResponseCodeFid)fid).GetValue();
            }
        }

        public GpeConstants.Transaction? TransactionType
        {
            get
            {
                var fid = GetFid(GpeConstants.Fid.TRANSACTION_TYPE);
                if (fid == null)
                    return null;
                return ((GpeTransactionTypeFid)fid).GetValue();
            }
        }

        /// <summary>
        /// The header setters change only the header; they do not recompute Length or Crc16.
        /// </summary>
        public GpeMessage SetProtocolId(ProtocolId protocolId)
        {
            this.header.ProtocolId = protocolId;
            return this;
        }

        public GpeMessage SetMessageId(MessageId messageId)
        {
            this.header.MessageId = messageId;
            return this;
        }

        public GpeMessage SetVersion(byte version)
        {
            this.header.Version = version;
            return this;
        }

        public GpeMessage SetTerminalId(string terminalId)
        {
            this.header.TerminalId = terminalId;
            return this;
        }

        public GpeMessage SetDate(DateTime date)
        {
            this.header.Date = date;
            return this;
        }

        public GpeMessage SetFlags(UInt16 flags)
        {
            this.header.Flags = flags;
            return this;
        }

        public GpeMessage SetAmount(decimal value)
        {
            return EnsureFid(GpeConstants.Fid.AMOUNT, value, (v) =>
            {
                this.AddFid(new GpeAmountFid(v));
            });
        }

        public GpeMessage SetInvoiceNumber(string value)
        {
            // Null leaves the message unchanged, including any existing invoice field.
            if (value == null)
            {
                return this;
            }
            return EnsureFid(GpeConstants.Fid.INVOICE_NUMBER, value, (v) =>
            {
                this.AddFid(new GpeInvoiceNumberFid(v));
            });
        }

        public GpeMessage SetApprovalCode(string value)
        {
            // Unlike SetInvoiceNumber, null is passed on and fails when the approval code is
            // encoded.
            return EnsureFid(GpeConstants.Fid.APPROVAL_CODE, value, (v) =>
            {
                this.AddFid(new GpeApprovalCodeFid(v));
            });
        }

        public GpeMessage SetTransactionType(GpeConstants.Transaction value)
        {
            return EnsureFid(GpeConstants.Fid.TRANSACTION_TYPE, value, (v) =>
            {
                this.AddFid(new GpeTransactionTypeFid(v));
            });
        }

        public GpeMessage SetCurrency(Currency value)
        {
            return EnsureFid(GpeConstants.Fid.CURRENCY_CODE, value, (v) =>
            {
                this.AddFid(new GpeCurrencyCodeFid(v));
            });
        }

        public GpeMessage SetResponseCode(Int16 value)
        {
            return EnsureFid(GpeConstants.Fid.RESPONSE_CODE, value, (v) =>
            {
                this.AddFid(new GpeResponseCodeFid(v));
            });
        }

        /// <summary>
        /// The update path changes the FID value and then recalculates length and CRC, as adding a
        /// FID does.
        /// </summary>
        GpeMessage EnsureFid<T>(byte id, T value, Action<T> factory)
        {
            // A direct cast: an existing field with this id whose class is not GpePrimitiveFid<T>
            // throws InvalidCastException, while no match gives null.
            var fid = (GpePrimitiveFid<T>)GetFid(id);

            if (fid == null)
                factory(value);
            else
            {
                fid.SetValue(value);
                UpdateLength();
                UpdateCrc();
            }

            return this;
        }

        /// <summary>
        /// Skips composites and returns the last match, so with duplicate ids the later field is
        /// the one read and updated; GpeCompositeFid.GetFid returns the first match instead.
        /// </summary>
        GpeFid GetFid(byte id)
        {
            GpeFid fid = null;
            foreach (var item in this.fids)
            {
                if (item is GpeCompositeFid)
                    continue;
                if (item.Id == id)
                    fid = item;
            }
            return fid;
        }

        GpeFid GetSubFid(byte compositeId, byte id)
        {
            var cfid = GetCompositeFid(compositeId);
            if (cfid == null)
            {
                return null;
            }
            return cfid.GetFid(id);
        }

        GpeCompositeFid GetCompositeFid(byte id)
        {
            foreach (var item in this.fids)
            {
                if (item is GpeCompositeFid && item.Id == id)
                {
                    return (GpeCompositeFid)item;
                }
            }
            return null;
        }

        void AddFid(GpeFid fid)
        {
            this.fids.Add(fid);

            UpdateLength();
            UpdateCrc();
        }

        /// <summary>
        /// Creates the composite on first use and appends it after the existing fields; later
        /// sub-fields for the same id go into that composite.
        /// </summary>
        void AddSubFid(byte compositeId, GpeFid fid)
        {
            var cfid = GetCompositeFid(compositeId);
            if (cfid == null)
            {
                cfid = new GpeCompositeFid(compositeId);
                this.fids.Add(cfid);
            }
            cfid.AddFid(fid);

            UpdateLength();
            UpdateCrc();
        }

        /// <summary>
        /// Example: one amount field of 12.50 is the id plus "1250", which is 5 bytes, plus its FS,
        /// giving 6.
        /// </summary>
        void UpdateLength()
        {
            int length = 0;
            foreach (var fid in this.fids)
            {
                length++; // Primitive FID DELIMITER
                length += fid.ToBytes().Length;
            }

            // The cast keeps only the low 16 bits, so the count is right only up to 65535.
            this.header.Length = (ushort)length;
        }

        void UpdateCrc()
        {
            this.header.Crc16 = ComputeCrc(this.fids);
        }

        /// <summary>
        /// Hex dump for logs: each line starts with a four-digit hex offset, lists up to 16 bytes
        /// in hex and ends with a quoted text column. In that column framing bytes show as names
        /// and other non-printable bytes as dots.
        /// </summary>
        public override string ToString()
        {
            StringBuilder hexBuffer = new StringBuilder("0x0000:");
            string asciiBuffer = string.Empty;
            int bufferOffset = 0;
            foreach (var item in this.ToBytes())
            {
                hexBuffer.AppendFormat(" {0:X2}", item);
                if (item == GpeConstants.MSG_SPC)
                {
                    asciiBuffer += "<SPC>";
                }
                else if (item == GpeConstants.STX)
                {
                    asciiBuffer += "<STX>";
                }
                else if (item == GpeConstants.ETX)
                {
                    asciiBuffer += "<ETX>";
                }
                else if (item == GpeConstants.Delimiter.PRIMITIVE)
                {
                    asciiBuffer += "<FS>";
                }
                else if (item == GpeConstants.Delimiter.GROUP)
                {
                    asciiBuffer += "<GS>";
                }
                else if (item < 32 || item > 126)
                {
                    asciiBuffer += ".";
                }
                else
                {
                    asciiBuffer += Encoding.ASCII.GetString(new byte[] { item });
                }
                bufferOffset++;
                if (bufferOffset % 16 == 0)
                {
                    hexBuffer.AppendFormat(" '{0}'\r\n", asciiBuffer);
                    hexBuffer.AppendFormat("0x{0:X4}:", bufferOffset);
                    asciiBuffer = string.Empty;
                }
            }
            if (asciiBuffer.Length > 0)
            {
                // Pads the last short line by three spaces per missing byte so its text column
                // lines up; with 20 bytes there are 12 pads. When the length is a multiple of 16
                // this block is skipped, and the output ends with a bare offset label.
                for (int i = 0; i < 16 - (bufferOffset % 16); i++)
                {
                    hexBuffer.Append("   ");
                }
                hexBuffer.AppendFormat(" '{0}'\r\n", asciiBuffer);
            }
            return hexBuffer.ToString();
        }

        public enum MessageType
        {
            Transaction = 0,
            Confirmation = 1,
            Activity = 2,
        }
    }
}
