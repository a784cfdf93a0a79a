using System;
using System.Collections.Generic;
using System.Net.Sockets;
using log4net;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;



namespace MisaLio.Api.Core.Services.Terminal.MONET.Channel.Implementation
{
    /// <summary>
    /// TCP channel that reads one frame per call: a leading STX, then bytes up to and including
    /// ETX.
    /// </summary>
    public class BTcpChannel : BIChannel
    {
        private TcpClient client;
        private NetworkStream stream;
        private BChannelConfiguration config;
        private ILog logger;

        public BTcpChannel(BChannelConfiguration config, ILog logger)
        {
            this.config = config;
            this.logger = logger;
        }

        void BIChannel.Open()
        {
            logger.DebugFormat("[{0}] Opening connection {1}:{2}\r\n\r\n", DateTime.Now.ToString("yyMMddHHmmss"), config.RemoteAddress, config.RemotePort);

            client = new TcpClient();

            // Connect is bounded at 15 seconds; a timeout is raised as a GENERAL channel error,
            // not TIMEOUT, because the wrapped exception is not an IOException. A refused
            // connection is a channel error too. Close releases the client in both cases.
            try
            {
                if (!client.ConnectAsync(config.RemoteAddress, config.RemotePort).Wait(BConstants.CONN_TIMEOUT))
                {
                    throw BChannelException.FailedWithException(new Exception("vypršel čas pro připojení k terminálu"));
                }
            }
            catch (Exception ex)
            {
                throw ex is BChannelException ? ex : BChannelException.FailedWithException(ex.GetBaseException());
            }
            stream = client.GetStream();
        }

        void BIChannel.Close()
        {
            logger.DebugFormat("[{0}] Closing connection\r\n\r\n", DateTime.Now.ToString("yyMMddHHmmss"));

            // Stream and client are disposed whether or not the connection is still up; there is
            // no stream after a failed Open.
            stream?.Dispose();
            client.Dispose();
        }

        byte[] BIChannel.Read(int timeout)
        {
            try
            {
                // The timeout is in milliseconds and applies to every ReadByte below, so a slow
                // frame can take up to one timeout per byte.
                client.ReceiveTimeout = timeout;
                List<byte> buffer = new List<byte>();

                int nextByte = stream.ReadByte();
                // A first byte other than STX, including end of stream (-1), aborts the read without
                // consuming more data.
                if (nextByte != BConstants.MSG_STX)
                {
                    throw BChannelException.FailedAbort();
                }

                buffer.Add((byte)nextByte);
                do
                {
                    nextByte = stream.ReadByte();
                    buffer.Add((byte)(nextByte));
                }
                while (nextByte != BConstants.MSG_ETX && nextByte != -1);

                if (nextByte == -1)
                {
                    throw BChannelException.FailedAbort();
                }

                return buffer.ToArray();
            }
            catch (Exception ex)
            {
                // Channel exceptions pass through unchanged so their code is not lost by
                // rewrapping.
                throw ex is BChannelException ? ex : BChannelException.FailedWithException(ex);
            }
        }

        void BIChannel.Write(byte[] buffer)
        {
            try
            {
                stream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                throw BChannelException.FailedWithException(ex);
            }
        }
    } //BTcpChannel
}
