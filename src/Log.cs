/*
 * Records each message three ways. The raw text goes to the attached status form, if there is one.
 * A timestamped line goes both to an in-memory buffer and to the end of a log file in the
 * application home folder. getLog returns the whole buffer, and a single lock on that buffer
 * serializes buffer writes, file appends and reads.
 */
using System;
using System.IO;

namespace sp_net_client
{
    class Log
    {
        private static string SP_NET_CLIENT_LOG = Environment.ExpandEnvironmentVariables(Program.SP_NET_CLIENT_HOME) + "//QUAVAVAN.Podpis.log";

        private static StringWriter logBuffer = new StringWriter();

        public static StatusForm statusForm;

        public static void log(string message)
        {
            if(statusForm != null) statusForm.log(message);

            String logMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            // socket callback threads log beside the main thread: one writer at a time
            lock (logBuffer)
            {
                logBuffer.WriteLine(logMessage);
                try {
                    using (StreamWriter logFile = new StreamWriter(SP_NET_CLIENT_LOG, true))
                    {
                        logFile.WriteLine(logMessage);
                    }
                }
                catch (Exception) { }
            }
        }

        public static void balloon(string message)
        {
            if (statusForm != null) statusForm.balloon(message);
        }

        public static String getLog()
        {
            lock (logBuffer)
            {
                return logBuffer.ToString();
            }
        }
    }
}
