/*
 * Exposes each operation as one method that builds a CheckOperation, PrintOperation or
 * TerminalOperation and runs it with the serialization mode fixed at construction. Terminal
 * commands are passed as two delegates, one for the GPE client and one for the B client.
 * TerminalOperation picks the one that matches the stored protocol, so the same call works for
 * either terminal. A null GPE delegate, as Cashback passes, makes the operation fail on a GPE
 * terminal.
 */
using MisaLio.Api.Operations;

namespace MisaLio.Api.Core
{
    /// <summary>
    /// Entry point of the operations: each call creates its operation and runs it, the result's
    /// data written in the controller's serialization mode.
    /// </summary>
    public class Controller
    {
        private readonly SerializationMode serializationMode;

        /// <summary>
        /// Without an argument, results are written as JSON.
        /// </summary>
        public Controller() : this(SerializationMode.JSON)
        {
        }

        public Controller(SerializationMode serializationMode)
        {
            this.serializationMode = serializationMode;
        }

        public OperationResult Check()
        {
            return Run(new CheckOperation());
        }

        public OperationResult Pay(decimal amount, string currency, string invoice)
        {
            // ParseCurrency runs inside the delegate, so an unknown currency throws only after the
            // client exists, and TerminalOperation.Run turns that exception into a failed result.
            return Run(new TerminalOperation(
                gpe => gpe.Purchase(amount, TerminalOperation.ParseCurrency(currency), invoice),
                b => b.Purchase(amount, TerminalOperation.ParseCurrency(currency), invoice)));
        }

        public OperationResult Cashback(decimal amount, decimal cash, string currency, string invoice)
        {
            return Run(new TerminalOperation(
                null,
                b => b.Cashback(amount, cash, TerminalOperation.ParseCurrency(currency), invoice)));
        }

        public OperationResult Refund(decimal amount, string currency, string invoice)
        {
            return Run(new TerminalOperation(
                gpe => gpe.Refund(amount, TerminalOperation.ParseCurrency(currency), invoice),
                b => b.Refund(amount, TerminalOperation.ParseCurrency(currency), invoice)));
        }

        public OperationResult Print(string url)
        {
            return Run(new PrintOperation(url));
        }

        public OperationResult CloseTotal()
        {
            return Run(new TerminalOperation(gpe => gpe.CloseTotals(), b => b.CloseTotals()));
        }

        /// <summary>
        /// The GPE terminal reverses by approval code, amount and currency; the B terminal by
        /// approval code alone.
        /// </summary>
        public OperationResult Reversal(string approvalCode, decimal? amount, string currency)
        {
            return Run(new TerminalOperation(
                gpe =>
                {
                    // The check runs only inside the GPE delegate, so a B terminal accepts a
                    // reversal without amount or currency; on GPE the exception becomes a failed
                    // result carrying this message.
                    if (!amount.HasValue || currency == null)
                    {
                        throw new System.ArgumentException("Storno na terminálu GPE vyžaduje částku a měnu.");
                    }
                    return gpe.Reversal(approvalCode, amount.Value, TerminalOperation.ParseCurrency(currency));
                },
                b => b.Reversal(approvalCode)));
        }

        public OperationResult TestTerminal(bool maintenance)
        {
            // On either terminal, maintenance chooses the TMS call instead of the handshake.
            return Run(new TerminalOperation(
                gpe => maintenance ? gpe.TMSConnect() : gpe.Handshake(),
                b => maintenance ? b.TMSCallB() : b.Handshake()));
        }

        private OperationResult Run(IOperation operation)
        {
            return operation.Run(serializationMode);
        }
    }
}
