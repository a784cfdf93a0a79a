/*
 * These tests cover GpeMessage framing. They build a transaction message, serialize it, parse it
 * back and compare the fields and bytes. The frame carries a CRC-16/CCITT checksum, so changing
 * any field byte must fail the parse. Broken frames are made by editing a valid one at fixed
 * offsets, and each must raise its own parse error code. The last tests show that GpeDataConverter
 * and BDataConverter write the same two-implied-decimal amount digits and read them back the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using Xunit;

namespace MisaLio.Tests
{
    public class GpeMessageTests
    {
        /// <summary>
        /// This fixture serves the round-trip, setter, CRC and broken-frame tests.
        /// </summary>
        private static GpeMessage CreatePurchase()
        {
            return GpeMessage.CreateTransactionMessage()
                .SetTerminalId("TERM0001")
                .SetTransactionType(GpeConstants.Transaction.NORMAL_PURCHASE)
                .SetAmount(1234.56m)
                .SetCurrency(Currency.EUR)
                .SetInvoiceNumber("INV-7")
                .SetApprovalCode("AB1234")
                .SetResponseCode(0);
        }

        [Fact]
        public void RoundTripKeepsEveryField()
        {
            var sent = CreatePurchase();

            var parsed = GpeMessage.Parse(sent.ToBytes());

            Assert.Equal(sent.ToBytes(), parsed.ToBytes());
            Assert.Equal(GpeConstants.Transaction.NORMAL_PURCHASE, parsed.TransactionType);
            Assert.Equal(1234.56m, parsed.Amount);
            Assert.Equal(Currency.EUR, parsed.CurrencyCode);
            Assert.Equal("INV-7", parsed.InvoiceNumber);
            Assert.Equal("AB1234", parsed.ApprovalCode);
            Assert.Equal((short)0, parsed.ResponseCode);
            Assert.Equal(GpeMessage.MessageType.Transaction, parsed.Type);
            Assert.Equal(sent.Header.Length, parsed.Header.Length);
        }

        [Fact]
        public void RoundTripKeepsCompositeFids()
        {
            var header = GpeMessage.CreateTransactionMessage().SetTerminalId("TERM0001").Header;
            // A composite field with id x holds subfield a with value 1 and subfield b with value
            // 22.
            var composite = new GpeCompositeFid((byte)'x', new List<GpeFid> { new GpeDefaultFid((byte)'a', "1"), new GpeDefaultFid((byte)'b', "22") });
            var sent = new GpeMessage(header, new List<GpeFid> { composite }).SetResponseCode(0);

            byte[] bytes = sent.ToBytes();
            var parsed = GpeMessage.Parse(bytes);

            Assert.Equal(bytes, parsed.ToBytes());
            // After the composite id, each subfield is written as its id followed by its value,
            // and the subfields are joined by 0x1D.
            Assert.Contains("x\u001Da1\u001Db22", Encoding.ASCII.GetString(bytes));
        }

        [Fact]
        public void CrcIsCcittWithZeroStart()
        {
            // 0x31C3 is the standard check value of CRC-16/CCITT with a zero start value for the
            // text 123456789. Empty input returns that zero start value unchanged.
            Assert.Equal((ushort)0x31C3, Crc16Ccitt.Compute(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal((ushort)0x0000, Crc16Ccitt.Compute(new byte[0]));
        }

        [Fact]
        public void ConfirmationAndActivityAreTypedByTheirCrc()
        {
            var confirmation = GpeMessage.Parse(GpeMessage.CreateConfirmationMessage("TERM0001").ToBytes());
            // A transaction message holding only a terminal id and no fields parses back as
            // Activity, not as Transaction.
            var activity = GpeMessage.Parse(GpeMessage.CreateTransactionMessage().SetTerminalId("TERM0001").ToBytes());

            Assert.Equal(GpeMessage.MessageType.Confirmation, confirmation.Type);
            Assert.Equal(GpeMessage.MessageType.Activity, activity.Type);
        }

        [Fact]
        public void SettingAFidAgainKeepsLengthAndCrc()
        {
            // Amount and invoice number are set a second time with values of different lengths
            // from the fixture's, so both Length and the CRC must be computed from the final
            // fields.
            var sent = CreatePurchase().SetAmount(5m).SetInvoiceNumber("INVOICE-12");

            byte[] bytes = sent.ToBytes();
            var parsed = GpeMessage.Parse(bytes);

            Assert.Equal(5m, parsed.Amount);
            Assert.Equal("INVOICE-12", parsed.InvoiceNumber);
            // Length excludes the header and two further bytes of the frame.
            Assert.Equal(bytes.Length - GpeConstants.Length.HEADER - 2, sent.Header.Length);
        }

        [Fact]
        public void ChangedFidFailsTheCrc()
        {
            byte[] bytes = CreatePurchase().ToBytes();
            // The search starts after the STX byte and the header, so a header byte that equals
            // the amount id cannot match. Adding 1 skips the id to the first digit: 1234.56 is
            // written as 123456, so that digit is 1 and becomes 9.
            int amountDigit = Array.IndexOf(bytes, GpeConstants.FID_ID_AMOUNT, 1 + GpeConstants.Length.HEADER) + 1;
            // Swapping one digit for another keeps the length and structure intact, so only the
            // CRC check can reject the frame.
            bytes[amountDigit] = (byte)(bytes[amountDigit] == '9' ? '8' : '9');

            var exception = Assert.Throws<GpeMessageParseException>(() => GpeMessage.Parse(bytes));

            Assert.Equal(GpeMessageParseException.ErrorCode.CRC_INVALID, exception.Code);
        }

        public static IEnumerable<object[]> BrokenMessages()
        {
            byte[] valid = CreatePurchase().ToBytes();
            byte[] blankTerminal = (byte[])valid.Clone();
            // The terminal id occupies bytes 5 to 12 of the frame, and eight spaces blank it.
            Encoding.ASCII.GetBytes("        ").CopyTo(blankTerminal, 5);
            byte[] badDate = (byte[])valid.Clone();
            // Byte 13 comes right after the terminal id, and a letter there makes the header
            // invalid.
            badDate[13] = (byte)'X';
            // This frame is the STX byte and header followed by 0x1C, a bare T and ETX: one field
            // id with no value and nothing else after it.
            byte[] shortFid = CreatePurchase().ToBytes().Take(1 + GpeConstants.Length.HEADER).Concat(new byte[] { GpeConstants.MSG_FS, (byte)'T', GpeConstants.MSG_ETX }).ToArray();

            yield return new object[] { new byte[] { GpeConstants.MSG_STX }, GpeMessageParseException.ErrorCode.EMPTY_MSG };
            yield return new object[] { valid.Skip(1).ToArray(), GpeMessageParseException.ErrorCode.STX_MISSING };
            yield return new object[] { valid.Take(valid.Length - 1).ToArray(), GpeMessageParseException.ErrorCode.ETX_MISSING };
            yield return new object[] { blankTerminal, GpeMessageParseException.ErrorCode.TERMINALID_MISSING };
            yield return new object[] { badDate, GpeMessageParseException.ErrorCode.INVALID_HEADER };
            yield return new object[] { shortFid, GpeMessageParseException.ErrorCode.INVALID_FIDS };
        }

        [Theory]
        [MemberData(nameof(BrokenMessages))]
        public void BrokenMessageNamesItsFault(byte[] bytes, GpeMessageParseException.ErrorCode expected)
        {
            var exception = Assert.Throws<GpeMessageParseException>(() => GpeMessage.Parse(bytes));

            Assert.Equal(expected, exception.Code);
        }

        [Theory]
        [InlineData("5.07", "507")]
        [InlineData("12.345", "1234")]
        public void AmountIsWrittenWithTwoImpliedDecimalsInBothProtocols(string amount, string expected)
        {
            // The invariant culture makes the dot the decimal separator whatever the machine's
            // locale.
            decimal value = decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);

            // 5.07 is written as 507. 12.345 loses its third decimal and is written as 1234.
            Assert.Equal(expected, Encoding.ASCII.GetString(GpeDataConverter.ToBytes(value, 2)));
            Assert.Equal(expected, Encoding.ASCII.GetString(BDataConverter.ToBytes(value, 2)));
            // 1234 reads back as 12.34, the same as Math.Round with its default to-even midpoint
            // rule.
            Assert.Equal(Math.Round(value, 2), GpeDataConverter.ToDecimal(Encoding.ASCII.GetBytes(expected), 2));
            Assert.Equal(Math.Round(value, 2), BDataConverter.ToDecimal(Encoding.ASCII.GetBytes(expected), 2));
        }

        [Fact]
        public void ShortAmountIsAllFraction()
        {
            // Digits fewer than the decimal places are all fraction: 5 with two decimals is 0.05.
            Assert.Equal(0.05m, GpeDataConverter.ToDecimal(Encoding.ASCII.GetBytes("5"), 2));
        }
    }
}
