using System;
using System.Configuration;

namespace Ixtelin.Storage.Properties
{
    /// <summary>
    /// The client's server settings, read from the appSettings of the program's .config; the
    /// defaults point at this machine.
    /// </summary>
    public sealed class Settings
    {
        private static readonly Settings instance = new Settings();

        public static Settings Instance
        {
            get { return instance; }
        }

        private Settings()
        {
            EmilyServer = Read("EmilyServer", "http://127.0.0.1:8790/");
            EmilyServerEx = Read("EmilyServerEx", EmilyServer);
            Manifest2Server = Read("Manifest2Server", EmilyServer);
            EmilyTimeout = int.Parse(Read("EmilyTimeout", "30000"));
            IxtelinTosUrl = Read("IxtelinTosUrl", "http://127.0.0.1:8790/consent/tos");
            IxtelinNewsLetterConsentUrl = Read("IxtelinNewsLetterConsentUrl", "http://127.0.0.1:8790/newsletter/consent");
            OAuthServer = Read("OAuthServer", "http://127.0.0.1:8790/oauth/");
            OAuthClientId = Read("OAuthClientId", "ixtelin-client");
            BigDataServer = Read("BigDataServer", "http://127.0.0.1:8790/bigdata/");
            MaxSearchEntries = int.Parse(Read("MaxSearchEntries", "50"));
            RefreshTokenInterval = long.Parse(Read("RefreshTokenInterval", "3000000"));
        }

        private static string Read(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public string EmilyServer { get; set; }
        public string EmilyServerEx { get; set; }
        public string Manifest2Server { get; set; }
        public int EmilyTimeout { get; set; }
        public string IxtelinTosUrl { get; set; }
        public string IxtelinNewsLetterConsentUrl { get; set; }
        /// <summary>
        /// The OAuth token service and this client's id there.
        /// </summary>
        public string OAuthServer { get; set; }
        public string OAuthClientId { get; set; }
        /// <summary>
        /// Where BigDataPush uploads its files.
        /// </summary>
        public string BigDataServer { get; set; }
        public int MaxSearchEntries { get; set; }
        /// <summary>
        /// Milliseconds until the refresh token is used for a new access token.
        /// </summary>
        public long RefreshTokenInterval { get; set; }
    }
}
