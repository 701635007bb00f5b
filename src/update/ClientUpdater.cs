/*
 * Keeps the client current against an update server. checkForUpdate fetches the latest version
 * string and compares it with the entry assembly's version. It calls updateClient only when the
 * running build is older. updateClient saves the first launch argument to the update file, asks
 * the server for the bundle URL, downloads the MSI into the client home directory and starts
 * msiexec quietly. The bool that comes back is true only when no update is needed or none was
 * found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace sp_net_client.update
{
	class ClientUpdater
	{
		string baseUrl;
		string path;

		public ClientUpdater(string baseUrl, string path)
		{
			this.baseUrl = baseUrl;
			this.path = path;
		}

		/// <summary>
		/// Each call creates a new client that the caller disposes; the REST form accepts JSON
		/// only.
		/// </summary>
		private HttpClient getHttpClient(bool isRest = true)
		{
			HttpClient client = new HttpClient();
			client.BaseAddress = new Uri(baseUrl);
			if (isRest)
			{
				// Clear all accepted media types
				client.DefaultRequestHeaders.Accept.Clear();
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			}
			return client;
		}

		public async Task<string> getLatestVersion()
		{
			Log.log("Getting latest available QUAVAVAN.Podpis version");
			using (HttpClient client = getHttpClient())
			{
				HttpResponseMessage response;
				try
				{
					response = await client.GetAsync(path + "/update/version?os=windows");
					if (response.IsSuccessStatusCode)
					{
						// Deserialises the JSON body and returns its value field.
						StringHolder version = await response.Content.ReadAsAsync<StringHolder>();
						return version.value;
					}
				}
				catch (Exception ex)
				{
					// Network and parse failures are rethrown with a prefixed message, and the
					// original is kept as the inner exception.
					throw new Exception("Error checking for QUAVAVAN.Podpis update: " + ex.Message, ex);
				}
				// Reached only for a non-success status, which gives null instead of an exception.
				Log.log("Error checking for QUAVAVAN.Podpis update: (" + response.StatusCode + ") " + response.ReasonPhrase);
				return null;
			}
		}

		public async Task<string> getUpdateBundleUrl(Version version)
		{
			Log.log("Getting QUAVAVAN.Podpis installation package for version " + version);
			using (HttpClient client = getHttpClient())
			{
				HttpResponseMessage response;
				try
				{
					// The version is written with Version.ToString, so 1.3 becomes "version=1.3".
					response = await client.GetAsync(path + "/update/bundle?os=windows&version=" + version);
					if (response.IsSuccessStatusCode)
					{
						StringHolder target = await response.Content.ReadAsAsync<StringHolder>();
						return target.value;
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Error updating QUAVAVAN.Podpis: " + ex.Message, ex);
				}
				Log.log("Error updating QUAVAVAN.Podpis: (" + response.StatusCode + ") " + response.ReasonPhrase);
				return null;
			}
		}

		public string downloadUpdateBundle(string url)
		{
			Log.log("Downloading QUAVAVAN.Podpis installation package from: " + url);
			using (WebClient webClient = new WebClient())
			{
				Uri uri = new Uri(url);
				string targetFilePath = Environment.ExpandEnvironmentVariables(Program.SP_NET_CLIENT_HOME) + "\\" + Path.GetFileName(uri.LocalPath);
				try
				{
					webClient.DownloadFile(uri, targetFilePath);
				}
				catch (Exception ex)
				{
					throw new Exception("Error updating QUAVAVAN.Podpis: " + ex.Message, ex);
				}
				return targetFilePath;
			}
		}

		public async Task<bool> checkForUpdate()
		{
			Log.log("Checking for QUAVAVAN.Podpis updates");
			Log.balloon("Checking for QUAVAVAN.Podpis updates");
			string checkVersion = await getLatestVersion();
			// A non-success response counts as "nothing to update", so the client carries on;
			// exceptions still propagate.
			if (checkVersion == null) return true;
			// Version.Parse throws on a malformed string.
			Version latestVersion = Version.Parse(checkVersion);
			Version clientVersion = Assembly.GetEntryAssembly().GetName().Version;
			Log.log("Latest QUAVAVAN.Podpis version:  " + latestVersion);
			Log.log("Running QUAVAVAN.Podpis version: " + clientVersion);
			return clientVersion.CompareTo(latestVersion) >= 0 || await updateClient(clientVersion, latestVersion);
		}

		private async Task<bool> updateClient(Version clientVersion, Version latestVersion)
		{
			// Cancel or closing the dialog returns false, and nothing is written or downloaded.
			if (MessageBox.Show("Your QUAVAVAN.Podpis client " + clientVersion +
				" must be updated to version " + latestVersion + ".", "QUAVAVAN.Podpis update",
				MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
			{
				return false;
			}
			// Program will reopen after update with same parameters
			string updateFile = Program.getUpdateFilePath();
			Log.log("Saving launch parameters to update file: " + updateFile);
			using (StreamWriter updateWriter = new StreamWriter(updateFile))
			{
				// Index 1 is the first real argument because index 0 is the executable; with no
				// argument this throws IndexOutOfRangeException.
				updateWriter.Write(Environment.GetCommandLineArgs()[1]);
			}
			string updateUrl = await getUpdateBundleUrl(latestVersion);
			if (updateUrl == null)
			{
				return Program.AbortOnError("Error downloading QUAVAVAN.Podpis update", null);
			}
			Log.log("QUAVAVAN.Podpis update URL: " + updateUrl);
			string bundle = downloadUpdateBundle(updateUrl);
			Log.log("QUAVAVAN.Podpis installation package successfully downloaded to: " + bundle);
			// /i installs the package, /quiet hides the installer UI, and /l* logs everything to
			// update.log.
			string msiArgs = "/i \"" + bundle + "\" /quiet /l* \"" + Program.SP_NET_CLIENT_HOME + "\\update.log\"";
			Log.log("Launching installer: msiexec " + msiArgs);
			// The installer runs as a separate process and is not awaited; false then propagates
			// out of checkForUpdate.
			Process.Start("msiexec", msiArgs);
			Log.log("Exiting process to allow MSI installer to overwrite files without reboot");
			return false;
		}
	}
}
