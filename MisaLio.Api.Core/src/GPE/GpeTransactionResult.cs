/*
 * Outcome of one client operation, holding either the terminal response or the
 * GpeTransactionException that ended it; it can only be built through Ok and Failed.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Message;

namespace MisaLio.Api.Core.Services.Terminal.GPE {

    public class GpeTransactionResult {

        public GpeMessage Response { get; private set; }

        public GpeTransactionException Error { get; private set; }

        public bool Success {
            get {
                // Success depends on Response alone, so Ok(null) gives Success false with no
                // Error.
                return Response != null;
            }
        }

        public static GpeTransactionResult Ok(GpeMessage response) {
            return new GpeTransactionResult() {
                Response = response
            };
        }

        public static GpeTransactionResult Failed(GpeTransactionException exception) {
            return new GpeTransactionResult() {
                Error = exception
            };
        }

        private GpeTransactionResult() {
        }
    }
}
