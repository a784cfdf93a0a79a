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

        /// <summary>
        /// The same id means different fields depending on the composite. Inside composite 0x39, id
        /// 0x50 is partial approvement, while at top level it is the PAN. Ids that are not
        /// recognised become BDefaultFid, so the raw value is kept.
        /// </summary>
        public static BFid CreatePrimitive(byte id, byte? compositeId = null, byte[] value = null)
        {
            if (compositeId == 0x39)
            {
                switch (id)
                {
                    case 0x53: return new BInvoiceNumber2Fid(value);
                    case 0x50: return new BPartialApprovementFid(value);
                    default: return new BDefaultFid(id, value);
                }
            }
            switch (id)
            {
                case 0x42: return new BAmount1Fid(value);
                case 0x43: return new BAmount2Fid(value);
                case 0x54: return new BTransactionTypeFid(value);
                case 0x45: return new BCurrencyCodeFid(value);
                case 0x52: return new BResponseCodeFid(value);
                case 0x46: return new BApprovalCodeFid(value);
                case 0x4a: return new BCardBrandFid(value);
                case 0x50: return new BPanFid(value);
                case 0x67: return new BServerMessageFid(value);
                case 0x69: return new BSequenceIdFid(value);
                default: return new BDefaultFid(id, value);
            }
        }
    }
}
