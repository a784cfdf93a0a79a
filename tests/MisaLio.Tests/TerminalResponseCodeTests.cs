/*
 * These tests feed scripted frames to GpeTerminal and BTerminal through ScriptedChannel and check
 * that a response code of 99 gives a FAILED_CODE result. For GPE, the script answers the request
 * with a confirmation and then the response. The test checks the code in the exception and that
 * the terminal confirms the response it received. For B, the script holds only the response, and
 * the failure must carry the server message text.
 */
using System;
using System.Collections.Generic;
using log4net;
using MisaLio.Api.Core.Services.Terminal.GPE.Channel;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.GPE.Terminal;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using MisaLio.Api.Core.Services.Terminal.MONET.Terminal;
using MessageId = MisaLio.Api.Core.Services.Terminal.MONET.Message.MessageId;
using ProtocolId = MisaLio.Api.Core.Services.Terminal.MONET.Message.ProtocolId;
using Xunit;

namespace MisaLio.Tests
{
    /// <summary>
    /// A terminal answering with a code outside 0 to 10, played back through a channel that
    /// hands out prepared frames and keeps what the terminal code writes.
    /// </summary>
    public class TerminalResponseCodeTests
    {
        /// <summary>
        /// Implementing both channel interfaces lets one fake drive either terminal type.
        /// </summary>
        private class ScriptedChannel : IGpeChannel, BIChannel
        {
            private readonly Queue<byte[]> frames;

            public ScriptedChannel(params byte[][] frames)
            {
                this.frames = new Queue<byte[]>(frames);
            }

            public List<byte[]> Written { get; } = new List<byte[]>();

            public void Open() { }

            /// <summary>
            /// The timeout is ignored. Queue.Dequeue throws InvalidOperationException once the
            /// script runs out, so a terminal that reads more frames than scripted fails the test.
            /// </summary>
            public byte[] Read(int timeout) { return frames.Dequeue(); }

            public void Write(byte[] buffer) { Written.Add(buffer); }

            public void Close() { }
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(TerminalResponseCodeTests));

        [Fact]
        public void GpeCodeOutsideTheRangeFailsWithCodeAfterConfirming()
        {
            var response = GpeMessage.CreateTransactionMessage()
                .SetTerminalId("TERM0001")
                .SetTransactionType(GpeConstants.Transaction.HANDSHAKE)
                .SetResponseCode(99);
            // Read returns the confirmation of the request first, then the response.
            var channel = new ScriptedChannel(GpeMessage.CreateConfirmationMessage("TERM0001").ToBytes(), response.ToBytes());

            var result = new GpeTerminal(channel, logger).Handshake();

            Assert.Equal(GpeCommandResult.GpeCommandResultState.FAILED_CODE, result.State);
            Assert.Equal((short)99, ((GpeCommandCodeException)result.Exception).Code);
            // Written[0] is the request. Written[1] is the confirmation the terminal sends back
            // after the response, even though that response fails on its code.
            Assert.Equal(GpeMessage.MessageType.Confirmation, GpeMessage.Parse(channel.Written[1]).Type);
        }

        [Fact]
        public void BCodeOutsideTheRangeFailsWithTheServerMessage()
        {
            var response = new BMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.TrasnsactionResponse)
                .SetVersion(1)
                .SetTerminalId("TERM0001")
                .SetDate(DateTime.Now)
                .SetTransactionType(BConstants.Transaction.HANDSHAKE)
                .SetResponseCode(99)
                .SetServerMessage("Zamitnuto");
            // The B script holds just the response frame, with no confirmation before it.
            var channel = new ScriptedChannel(response.ToBytes());

            var result = new BTerminal(channel, logger).Handshake();

            Assert.Equal(BCommandResult.BCommandResultState.FAILED_CODE, result.State);
            // The exception message is the server message carried in the response.
            Assert.Equal("Zamitnuto", result.Exception.Message);
        }
    }
}
