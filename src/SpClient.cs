/*
 * Runs the signing session over STOMP on a socket chosen by the system proxy setting: a fallback
 * socket when a proxy applies to the server, a WebSocket otherwise. After the socket opens, it
 * sends CONNECT and subscribes to the room's topic; each incoming frame's JSON body becomes a
 * Message whose command selects a handler. Handlers find a certificate in the current user's
 * personal store by thumbprint and sign with its RSA key, or report certificates and diagnostics.
 * They reply with SEND frames to the room's application destination, and any socket error, close
 * or handler exception ends the process through AbortOnError.
 */
using AcidStomp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using sp_net_client.model;
using sp_net_client.sp;
using sp_net_client.update;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using WebSocket4Net;

namespace sp_net_client
{
    /// <summary>
    /// Holds the socket and the server and room given to open; sendCommand and the callbacks read
    /// them, so open must run first.
    /// </summary>
    class SpClient
    {
        private SpSocket spSocket;
        private string server;
        private string roomId;

        public void open(string server, string path, string roomId)
        {
            this.server = server;
            this.roomId = roomId;

            // server must be set before this check, which builds its test URL from it.
            if(shouldRunInFallbackMode())
            {
                this.spSocket = new SpFallbackSocket();
            }
            else
            {
                this.spSocket = new SpWebSocket();
            }

            this.spSocket.init(server, path, roomId);

            openConnection();
        }

        private void openConnection()
        {
            // Handlers are attached before Open so the opened event cannot be missed.
            spSocket.Opened += openedCallback;
            spSocket.Closed += closedCallback;
            spSocket.Error += errorCallback;
            spSocket.MessageReceived += messageReceivedCallback;

            Log.log("Opening " + spSocket.name() + " to server '" + server + "', room '" + roomId + "'");
            spSocket.Open();
        }

        private bool shouldRunInFallbackMode()
        {
            IWebProxy systemProxy = WebRequest.DefaultWebProxy;
            if (systemProxy != null)
            {
                if (!systemProxy.IsBypassed(new Uri("https://" + server)))
                {
                    Log.log("System proxy configured. Running in fall-back mode.");
                    return true;
                }
            }

            Log.log("System proxy not configured. Running in normal mode.");
            return false;
        }

        private void openedCallback(object sender, EventArgs args)
        {
            Log.log("Connection (" + spSocket.name() + ") to server '" + server + "' open");

            StompMessage connect = new StompMessage("CONNECT");
            connect["accept-version"] = "1.1,1.0";
            // Asks for STOMP 1.1 or 1.0 and heart-beats every 10000 ms in both directions.
            connect["heart-beat"] = "10000,10000";
            Log.log("Connecting to messages on room: " + roomId);
            spSocket.Send(connect);

            StompMessage subscribe = new StompMessage("SUBSCRIBE");
            subscribe["id"] = "sub-0";
            // SUBSCRIBE follows CONNECT at once without waiting for CONNECTED. The client listens
            // on /topic/room/{roomId}, while sendCommand writes to /app/room/{roomId}.
            subscribe["destination"] = "/topic/room/" + roomId;
            subscribe["x-source"] = "sp_client";
            subscribe["client_version"] = Assembly.GetEntryAssembly().GetName().Version.ToString();
            Log.log("Subscribing to messages on room: " + roomId);
            spSocket.Send(subscribe);
        }

        private void errorCallback(object sender, SuperSocket.ClientEngine.ErrorEventArgs args)
        {
            Log.log("Web socket error: " + args.Exception.Message);
            if (args.Exception.InnerException != null)
            {
                Log.log("Inner exception: " + args.Exception.InnerException.Message);
            }
            // No reconnect is tried: an error or a close shows the fatal dialog and exits.
            Program.AbortOnError("Network connection error: " + args.Exception.Message, args.Exception);
        }

        private void closedCallback(object sender, EventArgs args)
        {
            Log.log("Web socket closed");
            Program.AbortOnError("Network connection to server closed");
        }

        private void messageReceivedCallback(object sender, MessageReceivedEventArgs args)
        {
            try
            {
                Message command = parseCommand(args.Message);
                if (command != null)
                {
                    Log.log("Web socket message received: " + command.command);
                    processSpCommand(command);
                }
            }
            catch (Exception e)
            {
                // Any failure in parsing or handling, such as a missing payload field or bad
                // Base64, is fatal.
                Program.AbortOnError(e.Message, e);
            }
        }

        private Message parseCommand(string message)
        {
            byte[] inBytes = Encoding.UTF8.GetBytes(message);
            StompMessage stompIn = new StompMessage(inBytes, 0, inBytes.Length);

            // The CONNECTED frame answering CONNECT is skipped by returning null; every other
            // frame's body must be JSON for a Message.
            if (stompIn.Command == "CONNECTED")
            {
                return null;
            }

            Message command = JsonConvert.DeserializeObject<Message>(stompIn.Body);
            Log.log("Signature proxy message command: " + command.command);

            return command;
        }

        private void processSpCommand(Message command)
        {
            // Unknown commands are ignored. TERMINATE_CLIENT and SERVER_DISCONNECT end the process
            // with code 0, and SERVER_CONNECT is answered with CLIENT_CONNECT and no payload.
            switch (command.command)
            {
                case "SERVER_CONNECT":
                    Message connectClient = new Message("CLIENT_CONNECT", null);
                    sendCommand(connectClient);
                    break;
                case "TERMINATE_CLIENT":
                case "SERVER_DISCONNECT":
                    Environment.Exit(0);
                    break;
                case "GET_DIAGNOSTICS":
                    getDiagnostics();
                    break;
                case "LIST_CERTIFICATES":
                    listCertificates();
                    break;
                case "GET_CERTIFICATE":
                    getCertificate(command);
                    break;
                case "SIGN_XML":
                    Log.balloon("Signing document");
                    // The bool results of the sign and get handlers are discarded; on false
                    // nothing is sent back.
                    signXml(command);
                    break;
                case "SIGN_PDF":
                    Log.balloon("Signing PDF attachment");
                    signPdf(command);
                    break;
                case "CLIENT_CONNECT":
                    Log.balloon("Connected to QUAVAVAN.Podpis server");
                    break;
            }
        }

        private bool getCertificate(Message command)
        {
            // The Base64 digest becomes upper-case hex without dashes to match GetCertHashString:
            // bytes 0x0A, 0xFF give "0A-FF" and then "0AFF".
            String certificateDigest = BitConverter.ToString(Convert.FromBase64String(((JObject)command.payload)["certificateDigest"].ToString())).Replace("-", "");

            SignContext context = new SignContext();
            // No algorithm or data is passed, since this only locates the certificate; signContext
            // is never called on this context.
            if (!buildSignContext(context, certificateDigest, null, null))
            {
                return false;
            }

            // Replies with the certificate; the flag is true here and false in listCertificates.
            model.Certificate certificateResponse = new model.Certificate(context.certificate, true);

            Message getCertificateResponse = new Message("CERTIFICATE", certificateResponse);
            sendCommand(getCertificateResponse);
            
            return true;
        }

        private bool signXml(Message command)
        {
            JObject payload = (JObject)command.payload;
            String certificateDigest = BitConverter.ToString(Convert.FromBase64String(payload["certificateDigest"].ToString())).Replace("-", "");
            String xmlSignedInfo = payload["xmlSignedInfo"].ToString();
            // Used when the payload has no signatureAlgorithm; signContext treats any value other
            // than SHA256withRSA as SHA-1.
            String signatureAlgorithm = "SHA1withRSA";
            if (payload["signatureAlgorithm"] != null)
            {
                signatureAlgorithm = payload["signatureAlgorithm"].ToString();
            }

            SignContext context = new SignContext();
            // The signed data is the UTF-8 bytes of the SignedInfo string exactly as received.
            if (!buildSignContext(context, certificateDigest, signatureAlgorithm, Encoding.UTF8.GetBytes(xmlSignedInfo)))
            {
                return false;
            }

            signContext(context);

            SignXmlResponse signedXmlResponse = new SignXmlResponse();
            signedXmlResponse.certificate = Convert.ToBase64String(context.certificate.RawData);
            signedXmlResponse.signature = Convert.ToBase64String(context.signatureBytes);
            signedXmlResponse.xmlSignedInfo = xmlSignedInfo;
            // The response echoes the signed string and the request's requestId alongside the
            // certificate and signature in Base64.
            signedXmlResponse.requestId = command.requestId;
            
            Message signXmlResponse = new Message("SIGN_XML_RESPONSE", signedXmlResponse);
            sendCommand(signXmlResponse);

            return true;
        }

        private bool signPdf(Message command)
        {
            JObject payload = (JObject)command.payload;
            String certificateDigest = BitConverter.ToString(Convert.FromBase64String(payload["certificateDigest"].ToString())).Replace("-", "");
            // Unlike in signXml, the data to sign arrives Base64-encoded and is signed as decoded
            // bytes.
            byte[] bytesToSign = Convert.FromBase64String(payload["bytesToSign"].ToString());
            String signatureAlgorithm = "SHA1withRSA";
            if (payload["signatureAlgorithm"] != null)
            {
                signatureAlgorithm = payload["signatureAlgorithm"].ToString();
            }

            SignContext context = new SignContext();
            if (!buildSignContext(context, certificateDigest, signatureAlgorithm, bytesToSign))
            {
                return false;
            }

            signContext(context);

            SignPdfResponse signPdfResponse = new SignPdfResponse();
            // pdfToSign is copied back unchanged, and only when the request had it.
            if (payload["pdfToSign"] != null)
            {
                signPdfResponse.pdfToSign = payload["pdfToSign"].ToString();
            }
            signPdfResponse.certificate = Convert.ToBase64String(context.certificate.RawData);
            signPdfResponse.signature = Convert.ToBase64String(context.signatureBytes);
            signPdfResponse.requestId = command.requestId;

            Message signPdfResponseMessage = new Message("SIGN_PDF_RESPONSE", signPdfResponse);
            sendCommand(signPdfResponseMessage);

            return true;
        }

        private void listCertificates()
        {
            try
            {
                List<model.Certificate> certificateResponse = new List<model.Certificate>();
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Only certificates with a private key are listed; an empty list is still sent.
                foreach (X509Certificate2 certificate in store.Certificates)
                    if (certificate.HasPrivateKey)
                    {                        
                        certificateResponse.Add(new model.Certificate(certificate, false));
                    }
                store.Close();

                Message listCertificatesResponse = new Message("CERTIFICATE_LIST", certificateResponse);
                sendCommand(listCertificatesResponse);
            }
            catch (Exception e)
            {
                Log.log("An exception occurred while listing user certificates!");
                Log.log(e.Message);
            }
        }

        private void getDiagnostics()
        {
            Diagnostics diag = new Diagnostics();
            // Platform is an enum, so osName is its name, such as Win32NT.
            diag.osName = System.Environment.OSVersion.Platform.ToString();
            diag.osArch = System.Environment.Is64BitOperatingSystem ? "x64" : "i386";
            // only variables that describe the system: the server, named by the launch link, gets no user paths or secrets
            diag.systemEnvironment = new[] { "OS", "PROCESSOR_ARCHITECTURE", "PROCESSOR_ARCHITEW6432", "NUMBER_OF_PROCESSORS" }
                .ToDictionary(name => name, name => System.Environment.GetEnvironmentVariable(name));

            // Unset variables, such as PROCESSOR_ARCHITEW6432 outside a 32-bit process on 64-bit
            // Windows, appear with null values.
            Message diagnosticsResponse = new Message("DIAGNOSTICS", diag);
            sendCommand(diagnosticsResponse);
        }

        private void sendCommand(Message command)
        {
            StompMessage stompOut = new StompMessage("SEND");
            stompOut["destination"] = "/app/room/" + roomId;
            var isoConverter = new IsoDateTimeConverter();
            // DateTime values in the payload are converted to UTC before being written in ISO 8601
            // form.
            isoConverter.DateTimeStyles = DateTimeStyles.AdjustToUniversal;
            JsonConverter[] converters = { isoConverter };
            stompOut.Body = JsonConvert.SerializeObject(command, converters);
            Log.log("Sending command: " + command.command);
            spSocket.Send(stompOut);
        }

        private bool buildSignContext(SignContext context, string certificateDigest, string signatureAlgorithm, byte[] bytesToSign)
        {
            context.bytesToSign = bytesToSign;
            context.signatureAlgorithm = signatureAlgorithm;

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 certificate in store.Certificates)
            {
                // GetCertHashString is the upper-case hex SHA-1 thumbprint. The ordinal comparison
                // needs the digest in the same case, and the first match wins.
                if (certificate.GetCertHashString().Equals(certificateDigest))
                {
                    String providerName;
                    try
                    {
                        // The provider name is only logged; for keys the cast or PrivateKey cannot
                        // handle, the exception message is logged instead.
                        providerName = ((RSACryptoServiceProvider)certificate.PrivateKey).CspKeyContainerInfo.ProviderName;
                    }
                    catch (Exception e)
                    {
                        providerName = e.Message;
                    }
                    Log.log("CSP provider: " + providerName);
                    
                    // GetRSAPrivateKey gives the signing key whatever provider holds it; it is
                    // null when the certificate has no private key.
                    context.csp = certificate.GetRSAPrivateKey();
                    context.certificate = certificate;
                    break;
                }
            }

            store.Close();

            // csp is null both when no thumbprint matched and when the match had no private key.
            // Either way the user sees the warning and no reply is sent.
            if (context.csp == null)
            {
                displayCertificateNotFoundWarning();
                return false;
            }

            return true;
        }

        private void signContext(SignContext context)
        {
            Log.log("Signature algorithm: " + context.signatureAlgorithm);
            // Only the exact, case-sensitive name SHA256withRSA selects SHA-256; every other
            // value, unknown ones included, signs with SHA-1.
            if (context.signatureAlgorithm.Equals("SHA256withRSA"))
            {
                byte[] hash = SHA256.Create().ComputeHash(context.bytesToSign);
                // The hash is computed first, and SignHash signs it with PKCS#1 v1.5 padding,
                // leaving signatureBytes for the caller to return.
                context.signatureBytes = context.csp.SignHash(hash, System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            else
            {
                byte[] hash = SHA1.Create().ComputeHash(context.bytesToSign);
                context.signatureBytes = context.csp.SignHash(hash, System.Security.Cryptography.HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
        }

        private void displayCertificateNotFoundWarning()
        {
            // Change the captions of the OK and Cancel buttons
            MessageBoxManager.OK = "Navodila";
            MessageBoxManager.Cancel = "Zapri";
            MessageBoxManager.Register();
            DialogResult result = MessageBox.Show(
                "Ne najdem digitalnega potrdila.\r\n\r\n" +
                "Digitalno potrdilo je potrebno imeti nameščeno tudi v sistemski shrambi Windows. ",
                "QUAVAVAN.Podpis", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);

            // OK opens the help page in the default browser; Cancel only closes the dialog.
            if (result == DialogResult.OK)
            {
                Process.Start("http://www.vendor.example/index.php/faq-digitalno-potrdilo/197-shranjevanje-certifikata-v-sistemski-shrambi-windows");
            }
        }
    }
}
