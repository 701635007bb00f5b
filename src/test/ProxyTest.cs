/*
 * Sends a CONNECT request to a fixed URL with the current user's default credentials. A raw GET
 * line is written as the request body, and the response is then closed.
 */
using System.IO;
using System.Net;
using System.Text;

namespace sp_net_client.test
{
	class ProxyTest
	{
		public static void test()
		{
			WebRequest webRequest = WebRequest.Create("http://www.google.com/");
			webRequest.Credentials = CredentialCache.DefaultCredentials;
			((HttpWebRequest)webRequest).UserAgent = ".NET Framework Example Client";
			((HttpWebRequest)webRequest).Method = "CONNECT";
			// Write the request message to the stream
			Stream requestStream = webRequest.GetRequestStream();
			byte[] encodedRequestData = Encoding.UTF8.GetBytes("GET / HTTP/1.0\r\n\r\n");
			requestStream.Write(encodedRequestData, 0, encodedRequestData.Length);
			requestStream.Close();
			// GetResponse throws a WebException on an error status, so test fails by throwing.
			webRequest.GetResponse().Close();
		}
	}
}
