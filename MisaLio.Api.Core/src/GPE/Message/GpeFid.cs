/*
 * Defines the common base for message fields and the factory that GpeMessage.ParseFids uses to
 * turn received bytes into field objects. Each field knows its one-byte id and serializes itself.
 * The delimiters between fields are added by the containing message or composite.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids;
using System.Collections.Generic;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public abstract class GpeFid
    {
        public GpeFid(byte id)
        {
            this.Id = id;
        }

        public byte Id { get; }

        public abstract byte[] ToBytes();
    }

    public static class GpeFidFactory
    {
        public static GpeCompositeFid CreateComposite(byte id, List<GpeFid> subfids)
        {
            return new GpeCompositeFid(id, subfids);
        }

        /// <summary>
        /// Inside a composite every sub-field becomes a GpeDefaultFid, whatever its id; only
        /// top-level ids get the typed classes below. A null value becomes an empty array in
        /// GpePrimitiveFid.
        /// </summary>
        public static GpeFid CreatePrimitive(byte id, byte? compositeId = null, byte[] value = null)
        {
            if (compositeId != null)
            {
                return new GpeDefaultFid(id, value);
            }
            switch (id)
            {
                case GpeConstants.Fid.AMOUNT: return new GpeAmountFid(value);
                case GpeConstants.Fid.TRANSACTION_TYPE: return new GpeTransactionTypeFid(value);
                case GpeConstants.Fid.CURRENCY_CODE: return new GpeCurrencyCodeFid(value);
                case GpeConstants.Fid.RESPONSE_CODE: return new GpeResponseCodeFid(value);
                case GpeConstants.Fid.APPROVAL_CODE: return new GpeApprovalCodeFid(value);
                case GpeConstants.Fid.CARD_BRAND: return new GpeCardBrandFid(value);
                case GpeConstants.Fid.PAN: return new GpePanFid(value);
                case GpeConstants.Fid.TRANSACTION_ID: return new GpeTransactionIdFid(value);
                case GpeConstants.Fid.INVOICE_NUMBER: return new GpeInvoiceNumberFid(value);

                // Unknown top-level ids are kept as text, so they still re-serialize unchanged.
                default:
                    return new GpeDefaultFid(id, value);
            }
        }
    }
}
