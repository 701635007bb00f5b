/*
 * Implements the room transport on a WebSocket4Net client. init builds the client, and every event
 * accessor, Close and Send forward to it, so init must run before any handler is attached or
 * anything is sent. Send turns a STOMP message into bytes and writes them as binary data.
 */
using AcidStomp;
using System;
using System.Security.Authentication;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace sp_net_client.sp
{
	partial class SpWebSocket : SpSocket
	{
		private WebSocket4Net.WebSocket webSocket;

		public void init(string server, string path, string roomId)
		{
			string url = "wss://" + server + "/room/" + roomId;
			Log.log("Server URL: " + url);
			address = url;
			// Uses RFC 6455 framing and allows TLS 1.0, 1.1 and 1.2 for the secure connection.
			webSocket = new WebSocket4Net.WebSocket(url, "", null, null, "", "",
				WebSocketVersion.Rfc6455, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
		}

		public event EventHandler Opened
		{
			add { webSocket.Opened += value; }

			remove { webSocket.Opened -= value; }
		}

		public event EventHandler Closed
		{
			add { webSocket.Closed += value; }

			remove { webSocket.Closed -= value; }
		}

		public event EventHandler<ErrorEventArgs> Error
		{
			add { webSocket.Error += value; }

			remove { webSocket.Error -= value; }
		}

		public event EventHandler<MessageReceivedEventArgs> MessageReceived
		{
			add { webSocket.MessageReceived += value; }

			remove { webSocket.MessageReceived -= value; }
		}

		private void Send(byte[] data, int offset, int length)
		{
			webSocket.Send(data, offset, length);
		}

		public void Close()
		{
			webSocket.Close();
		}

		public string name()
		{
			return "web socket";
		}

		public void Send(StompMessage message)
		{
			byte[] data = message.ToBuffer();
			Send(data, 0, data.Length);
		}
	}
}
