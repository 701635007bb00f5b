/*
 * Contract for the room transport: init configures it, events report the connection lifecycle and
 * incoming messages, and Send writes STOMP messages.
 */
using AcidStomp;
using System;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace sp_net_client.sp
{
	interface SpSocket
	{
		void init(string server, string path, string roomId);
		event EventHandler Opened;
		event EventHandler Closed;
		event EventHandler<ErrorEventArgs> Error;
		event EventHandler<MessageReceivedEventArgs> MessageReceived;
		void Open();
		void Close();
		void Send(StompMessage message);
		string name();
	}
}
