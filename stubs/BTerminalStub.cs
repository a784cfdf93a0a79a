// Stand-in for the MONET "B" card terminal (a device that can't be had here). Built on the
// library's own message classes, it keeps the client's one connection and answers each request
// with a transaction response; a request with the Confirm flag gets an Activity message before its
// response, and the client's Activity confirmation is read after it.
using System;
using System.Collections.Generic;
using System.IO;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids;

namespace MisaLio.Stubs
{
    public class BTerminalStub : TerminalStub
    {
        public const string TERMINAL_ID = "BSTUB001";

        private class Transaction
        {
            public short ResponseCode;
            public decimal Amount;
            public Currency? Currency;
            public string InvoiceNumber;
            public int Number;
        }

        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
        private Transaction lastTransaction;

        public BTerminalStub(int port, decimal? cardLimit = null) : base(port, cardLimit)
        {
        }

        protected override void Serve(Stream stream)
        {
            byte[] frame;
            while ((frame = ReadFrame(stream)) != null)
            {
                var request = BMessage.Parse(frame);
                if (request.Header.MessageId == MessageId.Activity)
                {
                    continue; // the client's confirmation
                }
                Console.WriteLine("B {0}", request.TransactionType);

                if ((request.Header.Flags & Flags.Confirm) == Flags.Confirm)
                {
                    WriteFrame(stream, CreateMessage(request.Header.ProtocolId, MessageId.Activity).ToBytes());
                }
                WriteFrame(stream, CreateResponse(request).ToBytes());
            }
        }

        private static BMessage CreateMessage(ProtocolId protocolId, MessageId messageId)
        {
            return new BMessage()
                .SetProtocolId(protocolId)
                .SetMessageId(messageId)
                .SetVersion(1)
                .SetTerminalId(TERMINAL_ID)
                .SetDate(DateTime.Now);
        }

        private BMessage CreateResponse(BMessage request)
        {
            var type = request.TransactionType.Value;
            Transaction transaction = null;
            lock (sync)
            {
                switch (type)
                {
                    case BConstants.Transaction.NORMAL_PURCHASE:
                    case BConstants.Transaction.PURCHASE_WITH_CASHBACK:
                    case BConstants.Transaction.MERCHANDISE_RETURN:
                    case BConstants.Transaction.REVERSAL:
                        transaction = CreateTransaction(request);
                        transactions[CreateApprovalCode(transaction.Number)] = transaction;
                        lastTransaction = transaction;
                        break;

                    case BConstants.Transaction.GET_LAST_TRAN:
                        transaction = lastTransaction;
                        break;
                }
            }

            var header = CreateMessage(request.Header.ProtocolId, MessageId.TrasnsactionResponse).Header;
            var fids = new List<BFid> { new BTransactionTypeFid(type) };
            if (transaction == null)
            {
                return new BMessage(header, fids).SetResponseCode(0);
            }

            fids.Add(new BAmount1Fid(transaction.Amount));
            if (transaction.Currency.HasValue)
            {
                fids.Add(new BCurrencyCodeFid(transaction.Currency.Value));
            }
            fids.Add(new BApprovalCodeFid(CreateApprovalCode(transaction.Number)));
            fids.Add(new BCardBrandFid("VISA"));
            fids.Add(new BPanFid("************" + (1000 + transaction.Number % 9000)));
            fids.Add(new BSequenceIdFid(transaction.Number));
            if (transaction.InvoiceNumber != null)
            {
                fids.Add(new BCompositeFid(BConstants.COMFID_ID_NINE, new List<BFid> { new BInvoiceNumber2Fid(transaction.InvoiceNumber) }));
            }

            // The last FID is added through the setter, which sets the length over all of them.
            return new BMessage(header, fids).SetResponseCode(transaction.ResponseCode);
        }

        /// <summary>
        /// A reversal names the transaction by its approval code and takes over its amount.
        /// </summary>
        private Transaction CreateTransaction(BMessage request)
        {
            Transaction reversed = null;
            if (request.ApprovalCode != null)
            {
                transactions.TryGetValue(request.ApprovalCode, out reversed);
            }

            var transaction = new Transaction
            {
                Amount = request.Amount1 ?? (reversed != null ? reversed.Amount : 0),
                Currency = request.CurrencyCode ?? (reversed != null ? reversed.Currency : null),
                InvoiceNumber = request.InvoiceNumber2,
                Number = NextApprovalNumber()
            };
            if (request.TransactionType == BConstants.Transaction.NORMAL_PURCHASE && transaction.Amount > cardLimit)
            {
                transaction.Amount = cardLimit.Value;
                transaction.ResponseCode = 10;
            }
            return transaction;
        }

        private static string CreateApprovalCode(int number)
        {
            return number.ToString("D6");
        }
    }
}
