// Stand-in for the GPE card terminal (a device that can't be had here). Built on the library's own
// message classes, it answers each command on its connection as the terminal does: a confirmation,
// then a response of the same transaction type, then it reads the client's confirmation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids;

namespace MisaLio.Stubs
{
    public class GpeTerminalStub : TerminalStub
    {
        public const string TERMINAL_ID = "GPESTUB1";

        public GpeTerminalStub(int port, decimal? cardLimit = null) : base(port, cardLimit)
        {
        }

        protected override void Serve(Stream stream)
        {
            // The client sends its commands with a blank terminal id, which Parse refuses: the
            // stand-in puts its own id in the header (after STX and 4 bytes) before parsing.
            byte[] frame = ReadFrame(stream);
            Encoding.ASCII.GetBytes(TERMINAL_ID).CopyTo(frame, 5);
            var command = GpeMessage.Parse(frame);
            Console.WriteLine("GPE {0}", command.TransactionType);

            WriteFrame(stream, GpeMessage.CreateConfirmationMessage(TERMINAL_ID).ToBytes());
            WriteFrame(stream, CreateResponse(command).ToBytes());
            ReadFrame(stream);
        }

        private GpeMessage CreateResponse(GpeMessage command)
        {
            var header = GpeMessage.CreateTransactionMessage().SetTerminalId(TERMINAL_ID).Header;
            var fids = new List<GpeFid> { new GpeTransactionTypeFid(command.TransactionType.Value) };
            short responseCode = 0;

            // Financial transactions carry an amount: echo it with a new approval code and id.
            if (command.Amount.HasValue)
            {
                decimal amount = command.Amount.Value;
                if (command.TransactionType == GpeConstants.Transaction.NORMAL_PURCHASE && amount > cardLimit)
                {
                    amount = cardLimit.Value;
                    responseCode = 10;
                }
                int number = NextApprovalNumber();
                fids.Add(new GpeAmountFid(amount));
                fids.Add(new GpeCurrencyCodeFid(command.CurrencyCode.Value));
                if (command.InvoiceNumber != null)
                {
                    fids.Add(new GpeInvoiceNumberFid(command.InvoiceNumber));
                }
                fids.Add(new GpeApprovalCodeFid(number.ToString("D6")));
                fids.Add(new GpeCardBrandFid("VISA"));
                fids.Add(new GpePanFid("************" + (1000 + number % 9000)));
                fids.Add(new GpeTransactionIdFid(number));
            }

            // The last FID is added through the setter, which sets the length and CRC over all.
            return new GpeMessage(header, fids).SetResponseCode(responseCode);
        }
    }
}
