/*
 * Outcome of one GpeTerminal command, holding either the parsed response or the exception that
 * ended the exchange. State classifies the outcome for GpeClient, which unwraps OK and rethrows in
 * every other case.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using System;
using MisaLio.Api.Core.Services.Terminal.GPE.Channel;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Terminal {

    public class GpeCommandResult {
        public enum GpeCommandResultState {
            OK = 0,
            FAILED_CODE = 1,
            FAILED_TIMEOUT = 2,
            FAILED_ERROR = 3
        }

        public GpeMessage Response { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// A response always means OK. A channel exception maps to FAILED_TIMEOUT only with the
        /// TIMEOUT code; any other channel code falls through to FAILED_ERROR, as does any
        /// exception that is neither a channel nor a code exception.
        /// </summary>
        public GpeCommandResultState State {
            get {
                if (Response != null) {
                    return GpeCommandResultState.OK;
                } else if (Exception is GpeChannelException) {
                    GpeChannelException channelException = (GpeChannelException)Exception;
                    if (channelException.Code == GpeChannelException.ErrorCode.TIMEOUT) {
                        return GpeCommandResultState.FAILED_TIMEOUT;
                    }
                } else if (Exception is GpeCommandCodeException) {
                    return GpeCommandResultState.FAILED_CODE;
                }
                return GpeCommandResultState.FAILED_ERROR;
            }
        }

        public static GpeCommandResult CreateForResponse(GpeMessage response) {
            return new GpeCommandResult() {
                Response = response
            };
        }

        public static GpeCommandResult CreateForException(Exception exception) {
            return new GpeCommandResult() {
                Exception = exception
            };
        }

        private GpeCommandResult() {
        }
    }
}
