// Stand-in for a card terminal (a device that can't be had here): the TCP side that both terminal
// stubs share. It accepts connections on 127.0.0.1 and hands each to the protocol's Serve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MisaLio.Stubs
{
    public abstract class TerminalStub : IDisposable
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;

        private readonly TcpListener listener;
        private int approvalNumber;

        protected readonly object sync = new object();

        /// <summary>
        /// A purchase above the card limit is approved only partially, for the limit.
        /// </summary>
        protected readonly decimal? cardLimit;

        protected TerminalStub(int port, decimal? cardLimit)
        {
            this.cardLimit = cardLimit;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() =>
                {
                    using (client)
                    using (var stream = client.GetStream())
                    {
                        try
                        {
                            Serve(stream);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("connection ended: " + ex.Message);
                        }
                    }
                });
            }
        }

        protected abstract void Serve(Stream stream);

        /// <summary>
        /// Next approval number of a financial transaction; the approval code and the transaction
        /// or sequence id are made from it.
        /// </summary>
        protected int NextApprovalNumber()
        {
            lock (sync)
            {
                return ++approvalNumber;
            }
        }

        /// <summary>
        /// Reads one frame, STX to ETX; null when the client has closed the connection.
        /// </summary>
        protected static byte[] ReadFrame(Stream stream)
        {
            int next;
            do
            {
                next = stream.ReadByte();
                if (next == -1)
                {
                    return null;
                }
            } while (next != STX);

            var frame = new List<byte> { STX };
            do
            {
                next = stream.ReadByte();
                if (next == -1)
                {
                    return null;
                }
                frame.Add((byte)next);
            } while (next != ETX);
            return frame.ToArray();
        }

        protected static void WriteFrame(Stream stream, byte[] frame)
        {
            stream.Write(frame, 0, frame.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
