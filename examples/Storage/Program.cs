using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.Properties;

namespace StorageExample
{
    /// <summary>
    /// The caller's part for 007 against the cloud: StorageExample.exe [user] [password] [server]
    /// logs in, saves a cloud setting and reads it back, prints the terms-of-service consent and
    /// logs out. The server defaults to the settings of the .config (this machine, port 8790).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string user = args.Length > 0 ? args[0] : "user@ixtelin.test";
            string password = args.Length > 1 ? args[1] : "secret";
            if (args.Length > 2)
            {
                string server = args[2].TrimEnd('/') + "/";
                Settings settings = Settings.Instance;
                settings.EmilyServer = settings.EmilyServerEx = settings.Manifest2Server = server;
                settings.IxtelinTosUrl = server + "consent/tos";
                settings.OAuthServer = server + "oauth/";
            }

            MainStorage storage = MainStorage.Instance;
            LoginResponse login = new RzLogin(Convert.ToBase64String(Encoding.UTF8.GetBytes(user))).Login(password);
            Console.WriteLine("Login of {0}: {1} {2}", user, login.Status, login.NickName);
            if (login.Status != LoginStatus.Success)
                return 1;

            COPManager cop = COPManager.Instance;
            string value = "saved at " + DateTime.Now.ToString("s");
            cop.GetPutSettingRequest(storage.CurrentUser, new PutSettingRequest { Path = "example", Name = "greeting", Data = value }).Execute();
            COPRequest get = cop.GetGetSettingRequest(storage.CurrentUser, new GetSettingRequest { Path = "example", Name = "greeting" });
            XDocument answer = get.Execute();
            // s5337 is the token of the setting's data element.
            Console.WriteLine("Setting example/greeting: {0}", get.Success ? answer.Descendants("s5337").First().Value : get.StatusResponse.RequestStatus.Message);

            TosConsentResponse consent = storage.GetTOSConsent();
            Console.WriteLine("Terms of service {0}: consent {1}", consent.Scope, consent.HasConsent);
            storage.Logout();
            return get.Success ? 0 : 1;
        }
    }
}
