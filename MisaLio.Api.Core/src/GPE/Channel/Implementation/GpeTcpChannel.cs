using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Channel.Implementation
{
	public class GpeTcpChannel : IGpeChannel
	{
		private TcpClient _client;
		private NetworkStream _stream;
		private GpeChannelConfiguration _config;
		private log4net.ILog _logger;

		public GpeTcpChannel(GpeChannelConfiguration config, log4net.ILog logger)
		{
			_config = config;
			_logger = logger;
		}

		void IGpeChannel.Open()
		{
			_logger.DebugFormat("[{2}] opening connection {0}:{1}\r\n\r\n", _config.RemoteAddress, _config.RemotePort, DateTime.Now.ToString("yyMMddHHmmss"));

			_client = new TcpClient();
			// Waits at most CONN_TIMEOUT; on expiry the connect attempt is not cancelled and the
			// exception is raised as GENERAL, not TIMEOUT. A refused connection is a channel error
			// too. Close releases the client in both cases.
			try
			{
				if (!_client.ConnectAsync(_config.RemoteAddress, _config.RemotePort).Wait(GpeConstants.CONN_TIMEOUT))
				{
					throw GpeChannelException.FailedWithException(new Exception("vypršel čas pro připojení k terminálu"));
				}
			}
			catch (AggregateException exception)
			{
				throw GpeChannelException.FailedWithException(exception.GetBaseException());
			}
			_stream = _client.GetStream();
		}

		void IGpeChannel.Close()
		{
			_logger.DebugFormat("[{0}] closing connection\r\n\r\n", DateTime.Now.ToString("yyMMddHHmmss"));
			// Resources are released whether or not the link is still up; there is no stream after
			// a failed Open.
			_stream?.Dispose();
			_client.Dispose();
		}

		byte[] IGpeChannel.Read(int timeout)
		{
			try
			{
				// The timeout applies to each blocking read, not to the whole frame, so a slow
				// sender can take longer than the timeout overall.
				_client.ReceiveTimeout = timeout;
				List<byte> response = new List<byte>();
				int intByte;

				// read first byte -> expecting STX
				if ((intByte = _stream.ReadByte()) != GpeConstants.MSG_STX)
				{
					throw GpeChannelException.FailedAbort();
				}

				response.Add((byte)intByte);
				do
				{
					intByte = _stream.ReadByte();
					response.Add((byte)intByte);
				} while (intByte != GpeConstants.MSG_ETX && intByte != -1);

				if (intByte == -1)
				{
					throw GpeChannelException.FailedAbort();
				}

				return response.ToArray();
			}
			catch (Exception exception)
			{
				// Channel exceptions pass through unchanged, so abort codes are not rewrapped as
				// GENERAL.
				throw exception is GpeChannelException ? exception : GpeChannelException.FailedWithException(exception);
			}
		}

		void IGpeChannel.Write(byte[] buffer)
		{
			try
			{
				_stream.Write(buffer, 0, buffer.Length);
			}
			catch (Exception exception)
			{
				throw GpeChannelException.FailedWithException(exception);
			}
		}
	}
}
