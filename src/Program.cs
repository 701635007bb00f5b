/*
 * Starts the tray application: it installs error handlers, creates the status form, runs the
 * launch logic and then enters the message loop. The launch logic logs the installed crypto
 * providers and relaunches with stored parameters after an update. It then parses the launch link,
 * waits for the update check and opens the signing client. Fatal paths go through AbortOnError,
 * which logs, offers an e-mailed report with the buffered log, and exits with code 1.
 */
using sp_net_client.update;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace sp_net_client
{
    static class Program
    {
        public static string SP_NET_CLIENT_HOME = Environment.ExpandEnvironmentVariables("%AppData%\\OBNETIA\\QUAVAVAN.Podpis");

        private static StatusForm statusForm;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registered before anything else so failures during startup are logged and reported
            // too.
            AppDomain.CurrentDomain.UnhandledException += globalErrorHandler;
            Application.ThreadException += threadErrorHandler;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
           
            statusForm = new StatusForm();
            // The tray icon is removed on both process exit and application exit. The
            // Environment.Exit calls used throughout raise the former, and a normal end of the
            // message loop raises the latter.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => statusForm.removeFromTray();
            Application.ApplicationExit += (s, e) => statusForm.removeFromTray();
            Log.statusForm = statusForm;

            // Not awaited: Main continues into the message loop as soon as the update check
            // yields, and the rest of the method resumes from there.
            justDoIt(args);

            statusForm.Text += " " + Assembly.GetEntryAssembly().GetName().Version.ToString();
            Application.Run(statusForm);
        }

        private static void threadErrorHandler(object sender, ThreadExceptionEventArgs args)
        {
            Log.log("QUAVAVAN.Podpis error: " + args.Exception);
            if (args.Exception.InnerException != null)
            {
                Log.log("Inner exception: " + args.Exception.InnerException.Message);
            }
            AbortOnError("QUAVAVAN.Podpis error: " + args.Exception.Message, args.Exception);
        }

        /// <summary>
        /// ExceptionObject is typed object, so it is only logged and shown as text, and no cause is
        /// passed on.
        /// </summary>
        private static void globalErrorHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Log.log("QUAVAVAN.Podpis error: " + args.ExceptionObject);
            AbortOnError("QUAVAVAN.Podpis error: " + args.ExceptionObject);
        }

        /// <summary>
        /// async void, so its exceptions cannot reach a caller; the second try block routes them to
        /// AbortOnError instead.
        /// </summary>
        private static async void justDoIt(string[] args)
        {
            Log.log("Running QUAVAVAN.Podpis with: " + string.Join(", ", args));
            String availableCsps;
            try
            {
                // If the key is missing, OpenSubKey returns null and the call throws; the catch
                // then logs the exception message in place of the provider names.
                String[] subKeyNames = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography\\Defaults\\Provider").GetSubKeyNames();
                availableCsps = string.Join(", ", subKeyNames);
            }
            catch (Exception e)
            {
                availableCsps = e.Message;
            }
            Log.log("Available CSP providers: " + availableCsps);
            try
            {
                //check for successfull update
                if (File.Exists(getUpdateFilePath()))
                {
                    Log.log("Update file '" + getUpdateFilePath() + "' exists - product has just been updated");
                    // The relaunched process gets the parameters saved in the update file.
                    // getStoredLaunchParameters deletes that file so the new process does not
                    // relaunch again, and this process then exits.
                    Process.Start(Application.ExecutablePath, getStoredLaunchParameters());
                    Environment.Exit(0);
                }


                // Without a launch link there is nothing to connect to, so the process ends
                // quietly with code 0.
                if (args.Length < 1)
                {
                    Environment.Exit(0);
                }

                //display splash screen
                new SplashScreen();

                QuavavanPodpisUrlParser urlParser = new QuavavanPodpisUrlParser(args[0]);

                var upToDate = await new ClientUpdater("https://" + urlParser.server, urlParser.path).checkForUpdate();

                if (!upToDate)
                {
                    Environment.Exit(0);
                }

                SpClient spClient = new SpClient();
                spClient.open(urlParser.server, urlParser.path, urlParser.roomId);
            }
            catch (Exception e)
            {
                AbortOnError(e.Message, e);
            }
        }

        public static string getUpdateFilePath()
        {
            return SP_NET_CLIENT_HOME + "\\update.txt";
        }

        private static string getStoredLaunchParameters()
        {
            String param = null;
            using (StreamReader sr = new StreamReader(getUpdateFilePath()))
            {
                param = sr.ReadToEnd();
            }
            File.Delete(getUpdateFilePath());
            return param;
        }

        public static bool AbortOnError(String message, Exception cause = null)
        {
            if(statusForm != null) statusForm.notifyIcon_MouseDoubleClick(null, null);
            Log.log("FATAL APPLICATION ERROR: " + message);
            if (cause != null)
            {
                Log.log("Cause: " + cause);
            }
            if (cause != null && cause.InnerException != null)
            {
                Log.log("Inner exception: " + cause.InnerException);
            }
            if (MessageBox.Show(message + "\r\n\r\n" +
                "Application will now exit.\r\n\r\n" +
                "Do you want to send error report to QUAVAVAN.Podpis support (please only do so if asked to)?",
                "QUAVAVAN.Podpis error",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                emailErrorReport(message, cause);
            }
            // Exit does not return, so the return below is never reached and no caller continues
            // after this call.
            Environment.Exit(1);
            return false;
        }

        private static void emailErrorReport(String message, Exception cause)
        {
            try
            {
                // The body holds the full exception text, its inner exception and the whole
                // buffered log, escaped into the mailto link. Any failure to open the mail client
                // is ignored so the process still exits.
                String messageContent = cause != null ? cause.ToString() : "";
                if(cause != null && cause.InnerException != null)
                {
                    messageContent += "\r\n\r\nInner cause:\r\n" + cause.InnerException;
                }
                messageContent += "\r\n\r\nLog:\r\n" + Log.getLog();
                System.Diagnostics.Process.Start("mailto:support@vendor.example?subject=QUAVAVAN.Podpis error report&body=" + Uri.EscapeDataString(message + "\r\n\r\n" + messageContent));
            }
            catch (Exception) { }
        }
    }
}
