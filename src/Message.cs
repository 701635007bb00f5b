namespace sp_net_client
{
    /// <summary>
    /// A command to or from the QUAVAVAN.Podpis server, carried as the JSON body of a STOMP frame.
    /// </summary>
    class Message
    {
        public string command;
        public object payload;
        public string requestId;

        public Message(string command, object payload)
        {
            this.command = command;
            this.payload = payload;
        }
    }
}
