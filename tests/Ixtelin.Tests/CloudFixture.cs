using System;
using System.IO;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.Properties;
using Ixtelin.Stubs;

namespace Ixtelin.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (stubs/CloudServer) in this process on a free loopback port, with
    /// its accounts.xml and an optional catalogue folder, and points the client's settings at it.
    /// Disposing logs out whoever is logged in and stops it.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public CloudFixture() : this(null)
        {
        }

        public CloudFixture(string catalogueFolder)
        {
            Server = new CloudServer(CloudServer.FreePort(), Path.Combine(TestUtil.BinDir, "accounts.xml"), catalogueFolder);
            Server.Start();
            string url = Server.BaseUrl;
            Settings settings = Settings.Instance;
            settings.EmilyServer = settings.EmilyServerEx = settings.Manifest2Server = url;
            settings.IxtelinTosUrl = url + "consent/tos";
            settings.IxtelinNewsLetterConsentUrl = url + "newsletter/consent";
            settings.OAuthServer = url + "oauth/";
            settings.BigDataServer = url + "bigdata/";
            COPManager.Instance.InitializeServer(url);
        }

        public CloudServer Server { get; private set; }

        public void Dispose()
        {
            if (MainStorage.Instance.CurrentUser != null)
                MainStorage.Instance.Logout();
            Server.Dispose();
        }
    }
}
