/*
 * Splits the custom-scheme launch link into server, path, and the roomId and certificateId query
 * values; other parameters are only logged.
 */
using System;

namespace sp_net_client
{
    class QuavavanPodpisUrlParser
    {
        public string url;
        public string server;
        public string path;
        public string roomId;
        public string certificateId;
        public bool justUpdated;

        public QuavavanPodpisUrlParser(string url)
        {
            this.url = url;

            // The scheme prefix check is case-sensitive and throws before any Uri parsing.
            if (!url.StartsWith("quavavan-podpis://"))
            {
                throw new Exception("Malformed quavavan-podpis:// URL: " + url);
            }

            Uri uri = new Uri(url);
            String port = uri.Port <= 0 ? "" : ":" + uri.Port.ToString();
            // For a link to host:8443/app with query roomId=7, server is "host:8443/app" and path
            // is "/app". With no port, Port is -1 and no suffix is added.
            this.server = uri.Host + port + uri.LocalPath;
            this.path = uri.LocalPath;

            // Values are not URL-decoded, text after a second '=' is dropped, and a repeated key
            // keeps its last value.
            foreach (String parameter in uri.Query.Split("?&".ToCharArray()))
            {
                String[] keyValue = parameter.Split('=');
                if (keyValue.Length >= 2)
                {
                    Log.log("URI parameter: " + keyValue[0] + "=" + keyValue[1]);
                    if (keyValue[0].CompareTo("roomId") == 0)
                    {
                        this.roomId = keyValue[1];
                    }
                    else if (keyValue[0].CompareTo("certificateId") == 0)
                    {
                        this.certificateId = keyValue[1];
                    }
                }
            }
        }
    }
}
