/*
 * Thrown when a terminal reply carries a response code outside the accepted range; it keeps the
 * code and the whole reply. The constructor reads ResponseCode.Value, so the reply must carry a
 * code.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using System;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Terminal {

    public class GpeCommandCodeException : Exception {

        public short Code { get; private set; }

        public GpeMessage Response { get; private set; }

        public GpeCommandCodeException(GpeMessage responseWithBadCode) : base(string.Format("Kód chyby {0}", responseWithBadCode.ResponseCode.Value)) {
            Code = responseWithBadCode.ResponseCode.Value;
            Response = responseWithBadCode;
        }

        /// <summary>
        /// Log lines show only the code, without a message or stack trace.
        /// </summary>
        public override string ToString() {
            return string.Format("GpeCommandCodeException {0}", Code);
        }
    }
}
