/*
 * Builds fid objects from an id and raw value bytes, picking a typed fid class where the id is
 * known. Composite fids are wrapped directly. Primitive ids are matched against a separate sub-fid
 * table only inside the composite identified by COMFID_ID_NINE, and against the top-level table
 * otherwise.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids;
using System.Collections.Generic;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public static class BFidFactory
    {
        public static BCompositeFid CreateComposite(byte id, List<BFid> subfids)
        {
            return new BCompositeFid(id, subfids);
        }

        public static BFid CreatePrimitive(byte id, byte? compositeId = null, byte[] value = null)
        {
            // A null compositeId compares unequal here, so fids created outside any composite
            // always use the top-level table below.
            if (compositeId == BConstants.COMFID_ID_NINE)
            {
                switch (id)
                {
                    case BConstants.SUBFID_ID_INVOICE_NUMBER_2: return new BInvoiceNumber2Fid(value);
                    case BConstants.SUBFID_ID_PARTIAL_APPROVEMENT: return new BPartialApprovementFid(value);
                    default: return new BDefaultFid(id, value);
                }
            }
            switch (id)
            {
                case BConstants.FID_ID_AMOUNT_1: return new BAmount1Fid(value);
                case BConstants.FID_ID_AMOUNT_2: return new BAmount2Fid(value);
                case BConstants.FID_ID_TRANSACTION_TYPE: return new BTransactionTypeFid(value);
                case BConstants.FID_ID_CURRENCY_CODE: return new BCurrencyCodeFid(value);
                case BConstants.FID_ID_RESPONSE_CODE: return new BResponseCodeFid(value);
                case BConstants.FID_ID_APPROVAL_CODE: return new BApprovalCodeFid(value);
                case BConstants.FID_ID_CARD_BRAND: return new BCardBrandFid(value);
                case BConstants.FID_ID_PAN: return new BPanFid(value);
                case BConstants.FID_ID_SERVER_MSG: return new BServerMessageFid(value);
                case BConstants.FID_ID_SEQ_ID: return new BSequenceIdFid(value);
                // Unrecognised ids still produce a BDefaultFid carrying the id and value, so no
                // fid is dropped.
                default: return new BDefaultFid(id, value);
            }
        }
    }
}
