// Stand-in for the AcidStomp library (outside code that no package registry serves):
// a STOMP frame, with only the members that this program calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace AcidStomp
{
    public class StompMessage
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public string Command { get; set; }

        public string Body { get; set; } = "";

        public StompMessage(string command)
        {
            Command = command;
        }

        /// <summary>
        /// Parses a frame: the command line, header lines, a blank line, then the body up to the NUL.
        /// </summary>
        public StompMessage(byte[] data, int offset, int length)
        {
            string frame = Encoding.UTF8.GetString(data, offset, length).TrimStart('\r', '\n');
            int end = frame.IndexOf('\0');
            if (end >= 0) frame = frame.Substring(0, end);
            int bodyStart = frame.IndexOf("\n\n");
            string head = bodyStart < 0 ? frame : frame.Substring(0, bodyStart);
            Body = bodyStart < 0 ? "" : frame.Substring(bodyStart + 2);
            string[] lines = head.Replace("\r", "").Split('\n');
            Command = lines[0];
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0 && !headers.ContainsKey(lines[i].Substring(0, colon)))
                {
                    headers[lines[i].Substring(0, colon)] = lines[i].Substring(colon + 1);
                }
            }
        }

        public string this[string header]
        {
            get { string value; return headers.TryGetValue(header, out value) ? value : null; }
            set { headers[header] = value; }
        }

        /// <summary>
        /// The frame as UTF-8 bytes, ending in NUL.
        /// </summary>
        public byte[] ToBuffer()
        {
            StringBuilder frame = new StringBuilder(Command).Append('\n');
            foreach (KeyValuePair<string, string> header in headers)
            {
                frame.Append(header.Key).Append(':').Append(header.Value).Append('\n');
            }
            frame.Append('\n').Append(Body).Append('\0');
            return Encoding.UTF8.GetBytes(frame.ToString());
        }
    }
}
