/*
 * Models one framed message as a header plus an ordered list of fields, and converts it to and
 * from bytes. Parse checks the STX/ETX framing, gives the 36 bytes after STX to BHeader.Parse, and
 * splits the rest on FS into primitive fields or GS-separated composites built by BFidFactory.
 * Outgoing messages are built with chained Set methods. Header setters write straight into the
 * header. Field setters update an existing field or add one, and every field change recomputes
 * header.Length from the serialized fields. The typed getters return null when their field is
 * absent.
 */
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Extensions;
using MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids;
using System;
using System.Collections.Generic;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public class BMessage
    {
        private BHeader header;
        /// <summary>
        /// Output keeps this order. After parsing, an id may occur more than once, and GetFid then
        /// returns the last match.
        /// </summary>
        private IList<BFid> fids;

        public static BMessage Parse(byte[] bytes)
        {
            try
            {
                // Fewer than two bytes cannot hold both frame bytes.
                if (bytes.Length < 2)
                {
                    throw new BMessageParseException(BMessageParseException.ErrorCode.EMPTY_MSG);
                }

                if (bytes[0] != BConstants.MSG_STX)
                {
                    throw new BMessageParseException(BMessageParseException.ErrorCode.STX_MISSING);
                }

                if (bytes[bytes.Length - 1] != BConstants.MSG_ETX)
                {
                    throw new BMessageParseException(BMessageParseException.ErrorCode.ETX_MISSING);
                }

                // Bytes 1 to 36 form the header. Range clamps, so a short message passes a shorter
                // array to BHeader.Parse, and any non-parse exception it throws is wrapped as
                // OTHER below.
                BHeader hdr = BHeader.Parse(bytes.Range(1, 36));
                // The field area runs from byte 37 up to, but not including, ETX. For a 50-byte
                // message this is Range(37, 12), indices 37 to 48.
                List<BFid> fids = ParseFids(bytes.Range(37, bytes.Length - 38), BConstants.MSG_FS);

                return new BMessage(hdr, fids);
            }
            catch (Exception ex)
            {
                // Framing errors raised above pass through unchanged. Any other failure is wrapped
                // with code OTHER and kept as the inner exception.
                if (ex is BMessageParseException)
                {
                    throw ex;
                }
                else
                {
                    throw new BMessageParseException(BMessageParseException.ErrorCode.OTHER, ex);
                }
            }
        }

        private static List<BFid> ParseFids(byte[] buffer, byte delimiter, byte? compositeId = null)
        {
            List<BFid> fids = new List<BFid>();
            foreach (byte[] fieldBytes in buffer.Split(delimiter))
            {
                // Split never yields empty runs, but a one-byte run has no fieldBytes[1]. That
                // throws an index error, which Parse reports as OTHER.
                var id = fieldBytes[0];
                var next = fieldBytes[1];

                // The byte after the id decides the kind. Any byte other than GS makes a primitive
                // whose value is everything after the id. GS makes a composite whose content is
                // split again on GS, with this id passed down as compositeId. Because that content
                // is already split on GS, no subfield can start a further composite, so nesting
                // stops at one level.
                if (next != BConstants.MSG_GS)
                {
                    var fid = BFidFactory.CreatePrimitive(id, compositeId, fieldBytes.Range(1));
                    fids.Add(fid);
                }
                else
                {
                    var fid = BFidFactory.CreateComposite(id, ParseFids(fieldBytes.Range(1), BConstants.MSG_GS, id));
                    fids.Add(fid);
                }
            }

            return fids;
        }

        /// <summary>
        /// Starts with a fresh header and no fields; header.Length is recomputed only when a field
        /// is added or changed.
        /// </summary>
        public BMessage()
        {
            this.header = new BHeader();
            this.fids = new List<BFid>();
        }

        /// <summary>
        /// Takes the list as given and does not recompute header.Length, so a parsed message keeps
        /// whatever BHeader.Parse read.
        /// </summary>
        public BMessage(BHeader header, List<BFid> fids)
        {
            this.header = header;
            this.fids = fids;
        }

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            // Layout is STX, the header bytes, FS plus field bytes for each field, then ETX; with
            // no fields it is just STX, header, ETX.
            bytes.Add(BConstants.MSG_STX);

            bytes.AddRange(header.ToBytes());

            foreach (var f in fids)
            {
                bytes.Add(BConstants.MSG_FS);
                bytes.AddRange(f.ToBytes());
            }

            bytes.Add(BConstants.MSG_ETX);

            return bytes.ToArray();
        }

        public override string ToString()
        {
            // Builds a hex dump with 16 bytes per row. Each row holds its offset, each byte as two
            // hex digits, then the same bytes as ASCII with control and non-ASCII bytes shown as
            // dots.
            string line = "0x0000:";
            string ascii = string.Empty;
            int i = 0;

            foreach (byte b in ToBytes())
            {
                line += string.Format(" {0:X2}", b);
                if (b < 32 || b > 126) { ascii += "."; }
                else { ascii += Encoding.ASCII.GetString(new byte[] { b }); }

                // After every 16th byte the row is closed and the next offset is started, so 20
                // bytes give rows labelled 0x0000 and 0x0010.
                if (++i % 16 == 0)
                {
                    line += string.Format(" '{0}'\r\n", ascii);
                    line += string.Format("0x{0:X4}:", i);
                    ascii = string.Empty;
                }
            }

            if (ascii.Length > 0)
            {
                // Pads the last partial row with three spaces per missing byte so its ASCII column
                // lines up: 20 bytes leave 4 on the row and add 36 spaces. When the count is an
                // exact multiple of 16, nothing is padded and the dump ends with a bare offset
                // label.
                line += new string(' ', 3 * (16 - i % 16));
                line += string.Format(" '{0}'\r\n", ascii);
            }

            return line;
        }

        public BHeader Header
        {
            get { return header; }
        }
        
        public decimal? Amount1
        {
            get
            {
                var fid = GetFid(BConstants.FID_ID_AMOUNT_1);
                if (fid == null) { return null; }

                // Each getter returns null when its field is missing and otherwise casts to the
                // matching field class. A field under the same id but of another class would throw
                // InvalidCastException.
                return ((BAmount1Fid)fid).GetValue();
            }
        }

        public string InvoiceNumber2
        {
            get
            {
                // Invoice number 2 is looked up as a subfield of composite 9, never as a top-level
                // field.
                BFid fid = GetSubfid(BConstants.COMFID_ID_NINE, BConstants.SUBFID_ID_INVOICE_NUMBER_2);
                if (fid == null) { return null; }

                return ((BInvoiceNumber2Fid)fid).GetValue();
            }
        }

        public string ApprovalCode
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_APPROVAL_CODE);
                if (fid == null) { return null; }

                return ((BApprovalCodeFid)fid).GetValue();
            }
        }

        public Currency? CurrencyCode
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_CURRENCY_CODE);
                if (fid == null) { return null; }

                return ((BCurrencyCodeFid)fid).GetValue();
            }
        }

        public string CardBrand
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_CARD_BRAND);
                if (fid == null) { return null; }

                return ((BCardBrandFid)fid).GetValue();
            }
        }

        public string PAN
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_PAN);
                if (fid == null) { return null; }

                return ((BPanFid)fid).GetValue();
            }
        }

        public int? SequenceId
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_SEQ_ID);
                if (fid == null) { return null; }

                return ((BSequenceIdFid)fid).GetValue();
            }
        }

        public short? ResponseCode
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_RESPONSE_CODE);
                if (fid == null) { return null; }

                return ((BResponseCodeFid)fid).GetValue();
            }
        }

        public BConstants.Transaction? TransactionType
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_TRANSACTION_TYPE);
                if (fid == null) { return null; }

                return ((BTransactionTypeFid)fid).GetValue();
            }
        }

        public string ServerMessage
        {
            get
            {
                BFid fid = GetFid(BConstants.FID_ID_SERVER_MSG);
                if (fid == null) { return null; }

                return ((BServerMessageFid)fid).GetValue();
            }
        }

        /// <summary>
        /// Header setters write into the shared header and return this for chaining; they leave
        /// header.Length alone.
        /// </summary>
        public BMessage SetProtocolId(ProtocolId protocolId)
        {
            header.ProtocolId = protocolId;
            return this;
        }

        public BMessage SetMessageId(MessageId messageId)
        {
            header.MessageId = messageId;
            return this;
        }

        public BMessage SetVersion(byte version)
        {
            header.Version = version;
            return this;
        }

        public BMessage SetTerminalId(string terminalId)
        {
            header.TerminalId = terminalId;
            return this;
        }

        public BMessage SetDate(DateTime date)
        {
            header.Date = date;
            return this;
        }

        public BMessage SetFlags(Flags flags)
        {
            header.Flags = flags;
            return this;
        }

        public BMessage SetAmount1(decimal value)
        {
            // Calling this twice updates the one existing field in place instead of appending a
            // second.
            return EnsureFid(BConstants.FID_ID_AMOUNT_1, value, (arg) =>
            {
                AddFid(new BAmount1Fid(arg));
            });
        }

        public BMessage SetAmount2(decimal value)
        {
            return EnsureFid(BConstants.FID_ID_AMOUNT_2, value, (arg) =>
            {
                AddFid(new BAmount2Fid(arg));
            });
        }

        public BMessage SetInvoiceNumber2(string value)
        {
            // A null invoice number is ignored rather than creating an empty subfield.
            if (value == null) { return this; }

            return EnsureFid(BConstants.SUBFID_ID_INVOICE_NUMBER_2, value, (arg) =>
            {
                AddSubfid(BConstants.COMFID_ID_NINE, new BInvoiceNumber2Fid(arg));
            }, BConstants.COMFID_ID_NINE);
        }

        public BMessage SetApprovalCode(string value)
        {
            return EnsureFid(BConstants.FID_ID_APPROVAL_CODE, value, (arg) =>
            {
                AddFid(new BApprovalCodeFid(arg));
            });
        }

        public BMessage SetPartialApprovement(short value)
        {
            // Stored as a subfield of composite 9, which AddSubfid creates on first use.
            return EnsureFid(BConstants.SUBFID_ID_PARTIAL_APPROVEMENT, value, (arg) =>
            {
                AddSubfid(BConstants.COMFID_ID_NINE, new BPartialApprovementFid(arg));
            }, BConstants.COMFID_ID_NINE);
        }

        public BMessage SetTransactionType(BConstants.Transaction value)
        {
            return EnsureFid(BConstants.FID_ID_TRANSACTION_TYPE, value, (arg) =>
            {
                AddFid(new BTransactionTypeFid(arg));
            });
        }

        public BMessage SetCurrency(Currency value)
        {
            return EnsureFid(BConstants.FID_ID_CURRENCY_CODE, value, (arg) =>
            {
                AddFid(new BCurrencyCodeFid(arg));
            });
        }

        public BMessage SetServerMessage(string value)
        {
            return EnsureFid(BConstants.FID_ID_SERVER_MSG, value, (arg) =>
            {
                AddFid(new BServerMessageFid(arg));
            });
        }

        public BMessage SetResponseCode(Int16 value)
        {
            return EnsureFid(BConstants.FID_ID_RESPONSE_CODE, value, (arg) =>
            {
                AddFid(new BResponseCodeFid(arg));
            });
        }

        /// <summary>
        /// Updates the existing field in place and recalculates the length, or creates it through
        /// the factory. With a composite id the field is looked up among that composite's
        /// subfields. The cast assumes any existing field with this id holds a value of type T.
        /// </summary>
        private BMessage EnsureFid<T>(byte id, T value, Action<T> factory, byte? compositeId = null)
        {
            // Casting null yields null, so a missing field reaches the factory branch.
            var fid = (BPrimitiveFid<T>)(compositeId == null ? GetFid(id) : GetSubfid(compositeId.Value, id));
            if (fid == null)
            {
                factory(value);
            }
            else
            {
                fid.SetValue(value);
                // Only this update path recomputes the length here; on the factory branch, AddFid
                // or AddSubfid does it.
                UpdateLength();
            }

            return this;
        }

        private BFid GetFid(byte id)
        {
            BFid result = null;
            // Scans every field instead of stopping early, so the last duplicate wins. Composites
            // are skipped, so a top-level field and a composite with the same id do not collide.
            foreach (var fid in fids)
            {
                if (!(fid is BCompositeFid) && fid.Id == id)
                {
                    result = fid;
                }
            }

            return result;
        }

        private BFid GetSubfid(byte compositeId, byte id)
        {
            var composite = GetCompositeFid(compositeId);
            if (composite == null) { return null; }

            return composite.GetFid(id);
        }

        private BCompositeFid GetCompositeFid(byte id)
        {
            // Unlike GetFid, this returns the first matching composite.
            foreach (var fid in fids)
            {
                if (fid is BCompositeFid && fid.Id == id)
                {
                    return (BCompositeFid)fid;
                }
            }

            return null;
        }

        private void AddFid(BFid fid)
        {
            fids.Add(fid);
            UpdateLength();
        }

        private void AddSubfid(byte compositeId, BFid fid)
        {
            var composite = GetCompositeFid(compositeId);
            if (composite == null)
            {
                // On first use the composite is created and appended after all existing fields.
                composite = new BCompositeFid(compositeId, null);
                fids.Add(composite);
            }

            composite.AddFid(fid);
            UpdateLength();
        }

        private void UpdateLength()
        {
            // The length counts one FS byte plus the serialized bytes of each field, leaving out
            // STX, the header and ETX. An amount field of 12.34 serializes as its id plus "1234",
            // 5 bytes, so it adds 6.
            int length = 0;

            foreach (var fid in fids)
            {
                // count FS
                ++length;

                // fid
                length += fid.ToBytes().Length;
            }

            header.Length = (ushort)length;
        }
    }
}
