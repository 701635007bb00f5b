/*
 * Plain data holder for the operating system, user home, NSS and Firefox locations, browser,
 * system properties and environment variables; nothing here fills it.
 */
using System.Collections;

namespace sp_net_client.model
{
	class Diagnostics
    {
        public string osName;
        public string osArch;
        public string userHome;
        public string nssLibraryDirectory;
        public string nssSecmodDirectory;
        public bool hasFirefox;
        public string firefoxProfileDirectory;
        public bool hasSharedNssDb;
        public string sharedNssDbDirectory;
        public string browser;
        public object systemProperties;
        public IDictionary systemEnvironment;
    }
}
