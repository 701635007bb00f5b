using System;
using WebSocket4Net;

namespace sp_net_client.sp
{
    /// <summary>
    /// Wrapper class for WebSocket4NET
    /// </summary>
    public class SpWebSocket : SpSocket
    {
        private WebSocket socket;
        public string address;

        /// <summary>
        /// Each event forwards to the inner WebSocket, so handlers can only be attached after init
        /// has created it.
        /// </summary>
        public event EventHandler Closed
        {
            add => socket.Closed += new System.EventHandler(value);
            remove => socket.Closed -= new System.EventHandler(value);
        }

        public event EventHandler<SuperSocket.ClientEngine.ErrorEventArgs> Error
        {
            add => socket.Error += new System.EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(value);
            remove => socket.Error -= new System.EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(value);
        }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            add => socket.MessageReceived += new System.EventHandler<MessageReceivedEventArgs>(value);
            remove => socket.MessageReceived -= new System.EventHandler<MessageReceivedEventArgs>(value);
        }

        public event EventHandler Opened
        {
            add => socket.Opened += new System.EventHandler(value);
            remove => socket.Opened -= new System.EventHandler(value);
        }

        /// <summary>
        /// Calling init again replaces the socket, and handlers attached earlier stay on the old
        /// instance.
        /// </summary>
        public void init(string address)
        {
            this.address = address;
            this.socket = new WebSocket(address);
        }

        public void Open()
        {
            Log.log("WS socket underlying connection: host = " + this.socket.Uri.Host + " port = " + this.socket.Uri.Port + " path= " + this.socket.Uri.AbsolutePath);
            this.socket.Open();
        }

        public void Close()
        {
            this.socket.Close();
        }
        public void Send(AcidStomp.StompMessage message)
        {
            // The STOMP frame goes out as a binary message built from its serialized bytes.
            this.socket.Send(message.ToBuffer(), 0, message.ToBuffer().Length);
        }

        public string name() {
            return "websocket";
        }
    }
}
