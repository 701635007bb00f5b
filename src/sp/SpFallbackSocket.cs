using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using AcidStomp;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace sp_net_client.sp
{
    /// <summary>
    /// Wrapper class for HTTP long-polling
    /// </summary>
    class SpFallbackSocket : SpSocket
    {
        private string server;
        private string path;
        private string roomId;

        public event EventHandler Closed;

        public event EventHandler<ErrorEventArgs> Error;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public event EventHandler Opened;

        public void init (string server, string path, string roomId)
        {
            this.server = server;
            this.path = path;
            this.roomId = roomId;
        }

        public void Open()
        {
            // Opened fires before any request, so listeners treat the channel as open without a
            // server round trip. Raising it needs a handler attached.
            this.Opened(this, null);
            startPolling();
        }

        public void Close()
        {
        }

        /// <summary>
        /// Being async void, callers cannot await or catch failures. CONNECT sends nothing, as
        /// long-polling needs no STOMP session. Every error, including other unsupported commands,
        /// is logged and raised through Error instead.
        /// </summary>
        public async void Send(StompMessage message)
        {
            try
            {
            using (HttpClient client = getHttpClient(true))
            {
                HttpResponseMessage response = null;

                // Only SUBSCRIBE, UNSUBSCRIBE and SEND map to fallback endpoints, each suffixed
                // with the room id.
                if (message.Command == "SUBSCRIBE")
                {
                    response = await client.GetAsync(this.path + "/fallback/subscribe/" + this.roomId);
                }
                else if (message.Command == "UNSUBSCRIBE")
                {
                    response = await client.GetAsync(this.path + "/fallback/unsubscribe/" + this.roomId);

                }
                else if (message.Command == "SEND")
                {
                    var content = new StringContent(message.Body);
                    // Only the media type is replaced, so the StringContent UTF-8 charset stays in
                    // the header.
                    content.Headers.ContentType.MediaType = "application/json";
                    response = await client.PostAsync(this.path + "/fallback/post/" + this.roomId, content);
                }
                else if (message.Command == "CONNECT")
                {
                    return;
                }
                else
                {
                    throw new NotSupportedException("STOMP command '" + message.Command + "' not supported");
                }

                checkResponse(response);
            } }
            catch (Exception e)
            {
                Log.log("Error sending message over fallback socket: " + e.Message);
                Error(this, new ErrorEventArgs(e));
            }
        }

        /// <summary>
        /// A non-success status raises Error here and returns false, leaving the caller to decide
        /// whether to stop.
        /// </summary>
        private bool checkResponse(HttpResponseMessage response)
        {
            Log.log("Fall-back server response: (" + (int) response.StatusCode + ") " + response.ReasonPhrase);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            Error(this, new ErrorEventArgs(new HttpRequestException("The remote server returned an error: (" + (int) response.StatusCode + ") " + response.ReasonPhrase + ": " + response.Content.ReadAsStringAsync().Result)));
            return false;
        }

        public string name()
        {
            return "fallback socket";
        }

        private HttpClient getHttpClient(bool isRest = true)
        {
            var proxy = WebRequest.DefaultWebProxy;
            proxy.Credentials = new NetworkCredential("proxyuser", "<PROXY_PASSWORD>");
            var httpClientHandler = new HttpClientHandler
            {
                Proxy = proxy
            };

            HttpClient client = new HttpClient(httpClientHandler);
            // server holds only the host, with an optional port. Requests always use HTTPS, and
            // path is prefixed on each request.
            client.BaseAddress = new Uri("https://" + server);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }

        private async void startPolling()
        {
            // Polling ends only on a non-success status. Exceptions are reported and the loop
            // continues. One client serves every poll, so polls share its connection.
            HttpClient client = getHttpClient(true);
            while (true) {
                try {
                    Log.log("Polling for the puppet master's command");
                    HttpResponseMessage response = await client.GetAsync(this.path + "/fallback/poll/" + this.roomId);
                    if (! checkResponse(response)) {
                        break;
                    }

                    var receivedData = await response.Content.ReadAsStringAsync();
                    // An empty body means no command is pending.
                    if (receivedData != string.Empty) {
                        Log.log("Simon says: " + receivedData);
                        // The polled text is wrapped in a SEND frame and passed on as a UTF-8
                        // string, so listeners handle it like a WebSocket text message.
                        StompMessage puppetMasterCommand = new StompMessage(
                            "SEND");
                        puppetMasterCommand.Body = receivedData;
                        puppetMasterCommand["x-dummy"] = "dummy";

                        MessageReceived(this,
                            new MessageReceivedEventArgs(Encoding.UTF8
                                .GetString(puppetMasterCommand.ToBuffer())));
                    }

                    // The one-second pause follows only a completed poll.
                    Thread.Sleep(1000);
              }
              catch (Exception e) {
                  Log.log("Error polling over fallback socket: " + e);
                  Error(this, new ErrorEventArgs(e));
              }
            }
        }
    }
}
