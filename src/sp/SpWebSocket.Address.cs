using System;
using WebSocket4Net;

namespace sp_net_client.sp
{
    /// <summary>
    /// Wrapper class for WebSocket4NET
    /// </summary>
    public partial class SpWebSocket : SpSocket
    {
        public string address;

        /// <summary>
        /// Calling init again replaces the socket, and handlers attached earlier stay on the old
        /// instance.
        /// </summary>
        public void init(string address)
        {
            this.address = address;
            this.webSocket = new WebSocket(address);
        }

        public void Open()
        {
            Uri uri = new Uri(this.address);
            Log.log("WS socket underlying connection: host = " + uri.Host + " port = " + uri.Port + " path= " + uri.AbsolutePath);
            this.webSocket.Open();
        }
    }
}
