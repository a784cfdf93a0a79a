/*
 * Carries one terminal command as two delegates, one per protocol, and runs the one that matches
 * the stored protocol. It reads protocol, address and port from the settings, opens a GpeClient or
 * BClient on them, calls the delegate and disposes the client. GetData flattens a successful
 * response into named string values; otherwise the response's error message becomes the failure.
 * Any exception on the way, from a non-numeric port to an unknown currency thrown inside a
 * delegate, is returned as a failed result rather than thrown.
 */
using MisaLio.Api.Core;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.GPE;
using MisaLio.Api.Core.Services.Terminal.MONET;
using MisaLio.Setting;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MisaLio.Api.Operations
{
    /// <summary>
    /// Runs one command on the terminal set in the settings, through the client of its protocol,
    /// and disposes of the client afterwards. A GPE terminal without the command fails.
    /// </summary>
    internal class TerminalOperation : IOperation
    {
        private readonly Func<GpeClient, GpeTransactionResult> gpeCommand;
        private readonly Func<BClient, BTransactionResult> bCommand;

        public TerminalOperation(Func<GpeClient, GpeTransactionResult> gpeCommand, Func<BClient, BTransactionResult> bCommand)
        {
            this.gpeCommand = gpeCommand;
            this.bCommand = bCommand;
        }

        /// <summary>
        /// Matches the enum's member names case-sensitively, so "EUR" parses while "eur" or the
        /// numeric "978" fails. IsDefined is checked first because Enum.Parse alone would also
        /// accept any numeric string.
        /// </summary>
        public static Currency ParseCurrency(string currency)
        {
            if (currency == null || !Enum.IsDefined(typeof(Currency), currency))
            {
                throw new ArgumentException("Neznámá měna: " + currency);
            }
            return (Currency)Enum.Parse(typeof(Currency), currency);
        }

        public OperationResult Run(SerializationMode serializationMode)
        {
            var result = new OperationResult();
            try
            {
                var settings = SettingsService.Instance;
                string protocol = settings.Get(SettingsService.SETTING_TERMINAL_PROTOCOL);
                string address = settings.Get(SettingsService.SETTING_TERMINAL_IP);
                // Convert.ToInt32 gives 0 for a null port and throws FormatException for
                // non-numeric text, which the catch below reports.
                int port = Convert.ToInt32(settings.Get(SettingsService.SETTING_TERMINAL_PORT));

                if (protocol == SettingsService.SETTING_TERMINAL_PROTO_GPE)
                {
                    // Controller passes null here for commands the GPE terminal lacks, such as
                    // cashback.
                    if (gpeCommand == null)
                    {
                        result.Failed("Terminál GPE tuto operaci nepodporuje.");
                        return result;
                    }
                    // The using disposes the client even when the delegate throws, before the
                    // catch turns the exception into a failure.
                    using (var client = new GpeClient(address, port))
                    {
                        var response = gpeCommand(client);
                        if (response.Success)
                            result.Succeeded(GetData(response.Response), serializationMode);
                        else
                            result.Failed(response.Error.Message);
                    }
                }
                else if (protocol == SettingsService.SETTING_TERMINAL_PROTO_B)
                {
                    using (var client = new BClient(address, port))
                    {
                        var response = bCommand(client);
                        if (response.Success)
                            result.Succeeded(GetData(response.Response), serializationMode);
                        else
                            result.Failed(response.Error.Message);
                    }
                }
                else
                {
                    result.Failed("Neznámý protokol terminálu: " + protocol);
                }
            }
            catch (Exception ex)
            {
                // Unlike PrintOperation, this keeps the top-level exception's message rather than
                // GetBaseException's.
                result.Failed(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Both GetData overloads use the same key names, so callers read one shape whichever
        /// terminal answered. Only the last key differs: transactionId for GPE and sequenceId for
        /// B. B's amount and invoice come from Amount1 and InvoiceNumber2.
        /// </summary>
        private static IDictionary<string, string> GetData(Core.Services.Terminal.GPE.Message.GpeMessage response)
        {
            var data = new Dictionary<string, string>();
            Add(data, "transactionType", response.TransactionType);
            Add(data, "responseCode", response.ResponseCode);
            Add(data, "amount", response.Amount);
            Add(data, "currency", response.CurrencyCode);
            Add(data, "invoiceNumber", response.InvoiceNumber);
            Add(data, "approvalCode", response.ApprovalCode);
            Add(data, "cardBrand", response.CardBrand);
            Add(data, "pan", response.PAN);
            Add(data, "transactionId", response.TransactionId);
            return data;
        }

        private static IDictionary<string, string> GetData(Core.Services.Terminal.MONET.Message.BMessage response)
        {
            var data = new Dictionary<string, string>();
            Add(data, "transactionType", response.TransactionType);
            Add(data, "responseCode", response.ResponseCode);
            Add(data, "amount", response.Amount1);
            Add(data, "currency", response.CurrencyCode);
            Add(data, "invoiceNumber", response.InvoiceNumber2);
            Add(data, "approvalCode", response.ApprovalCode);
            Add(data, "cardBrand", response.CardBrand);
            Add(data, "pan", response.PAN);
            Add(data, "sequenceId", response.SequenceId);
            return data;
        }

        /// <summary>
        /// Only the fields present in the response are written.
        /// </summary>
        private static void Add(IDictionary<string, string> data, string name, object value)
        {
            if (value != null)
            {
                // InvariantCulture keeps numbers such as 12.5 written with a point whatever the
                // machine's culture.
                data[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
