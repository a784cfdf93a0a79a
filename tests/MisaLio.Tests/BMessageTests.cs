/*
 * These tests cover BMessage serialization and parsing. They build a purchase-with-cashback
 * request, turn it into bytes, parse it back and compare the fields, the byte image and the header
 * length. Composite fields are checked in the raw ASCII text, where subfields are joined by 0x1D
 * and top-level fields are separated by 0x1C. Other checks cover BDataConverter amounts,
 * ISO-8859-2 decoding of the server message, and the parse error code raised for each kind of
 * broken frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids;
using Xunit;

namespace MisaLio.Tests
{
    public class BMessageTests
    {
        /// <summary>
        /// This shared fixture is used by the round-trip and setter tests and as the source of the
        /// broken frames.
        /// </summary>
        private static BMessage CreatePurchase()
        {
            return new BMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.TransactionRequest)
                .SetVersion(1)
                .SetTerminalId("TERM0001")
                .SetDate(new System.DateTime(2026, 12, 13, 10, 20, 30))
                .SetFlags(Flags.Confirm)
                .SetTransactionType(BConstants.Transaction.PURCHASE_WITH_CASHBACK)
                .SetAmount1(120.5m)
                .SetAmount2(20m)
                .SetCurrency(Currency.CZK)
                .SetInvoiceNumber2("F-1")
                .SetPartialApprovement(1);
        }

        [Fact]
        public void RoundTripKeepsFieldsAndTheInvoiceComposite()
        {
            var sent = CreatePurchase();

            byte[] bytes = sent.ToBytes();
            var parsed = BMessage.Parse(bytes);

            Assert.Equal(bytes, parsed.ToBytes());
            Assert.Equal(Flags.Confirm, parsed.Header.Flags);
            Assert.Equal(BConstants.Transaction.PURCHASE_WITH_CASHBACK, parsed.TransactionType);
            Assert.Equal(120.5m, parsed.Amount1);
            Assert.Equal(Currency.CZK, parsed.CurrencyCode);
            Assert.Equal("F-1", parsed.InvoiceNumber2);
            Assert.Null(parsed.PAN);
            // Header.Length counts every byte of the frame except 38 fixed bytes, so adding or
            // changing a field must update it.
            Assert.Equal(sent.Header.Length, bytes.Length - 38);
            // Invoice number 2 and the partial approvement value travel as subfields S and P
            // inside field 9, each separated by 0x1D.
            Assert.Contains("9\u001DSF-1\u001DP1", Encoding.ASCII.GetString(bytes));
        }

        [Fact]
        public void SettersUpdateTheirOwnFieldAndTheLength()
        {
            var fids = new List<BFid> { new BPanFid("************1234"), new BDefaultFid(BConstants.FID_ID_INVOICE_NUMBER_1, "INV-1") };
            // This message starts from a PAN field and a plain invoice-number-1 field. Each setter
            // is called twice, so the test shows that a second call replaces the value in place
            // and does not append a duplicate.
            var sent = new BMessage(CreatePurchase().Header, fids)
                .SetPartialApprovement(1)
                .SetPartialApprovement(0)
                .SetInvoiceNumber2("F-1")
                .SetInvoiceNumber2("F-22")
                .SetAmount1(1m)
                .SetAmount1(1000m);

            byte[] bytes = sent.ToBytes();
            string text = Encoding.ASCII.GetString(bytes);

            Assert.Equal(bytes.Length - 38, sent.Header.Length);
            // The composite keeps P before S, in the order they were first set, but holds their
            // final values. It is bounded by 0x1C on both sides.
            Assert.Contains("\u001C9\u001DP0\u001DSF-22\u001C", text);
            // Invoice number 1 stays a separate top-level field and is not merged with the S
            // subfield of the composite.
            Assert.Contains("\u001CSINV-1\u001C", text);
            Assert.Equal("************1234", sent.PAN);
            Assert.Equal(1000m, BMessage.Parse(bytes).Amount1);
        }

        [Fact]
        public void AmountWithoutDecimalDigitsIsTheInteger()
        {
            // With zero decimal places there is no scaling: 1234 is written and read as the digits
            // 1234.
            Assert.Equal("1234", Encoding.ASCII.GetString(BDataConverter.ToBytes(1234m, 0)));
            Assert.Equal(1234m, BDataConverter.ToDecimal(Encoding.ASCII.GetBytes("1234"), 0));
        }

        [Fact]
        public void ServerMessageIsReadAsLatin2()
        {
            // "Zamítnuto, č." in ISO-8859-2: í is 0xED, č is 0xE8.
            var fid = new BServerMessageFid(new byte[] { 0x5A, 0x61, 0x6D, 0xED, 0x74, 0x6E, 0x75, 0x74, 0x6F, 0x2C, 0x20, 0xE8, 0x2E });

            Assert.Equal("Zamítnuto, č.", fid.GetValue());
        }

        public static IEnumerable<object[]> BrokenMessages()
        {
            byte[] valid = CreatePurchase().ToBytes();
            byte[] badHeader = (byte[])valid.Clone();
            // Overwriting byte 3 inside the header with Z gives a frame that passes the STX, ETX
            // and empty checks, so it falls to the catch-all OTHER code.
            badHeader[3] = (byte)'Z';

            // A lone STX gives EMPTY_MSG, dropping the first byte gives STX_MISSING and dropping
            // the last byte gives ETX_MISSING.
            yield return new object[] { new byte[] { BConstants.MSG_STX }, BMessageParseException.ErrorCode.EMPTY_MSG };
            yield return new object[] { valid.Skip(1).ToArray(), BMessageParseException.ErrorCode.STX_MISSING };
            yield return new object[] { valid.Take(valid.Length - 1).ToArray(), BMessageParseException.ErrorCode.ETX_MISSING };
            yield return new object[] { badHeader, BMessageParseException.ErrorCode.OTHER };
        }

        [Theory]
        [MemberData(nameof(BrokenMessages))]
        public void BrokenMessageNamesItsFault(byte[] bytes, BMessageParseException.ErrorCode expected)
        {
            var exception = Assert.Throws<BMessageParseException>(() => BMessage.Parse(bytes));

            Assert.Equal(expected, exception.Code);
        }
    }
}
