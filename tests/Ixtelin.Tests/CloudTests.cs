/*
 * Exercises the storage client's cloud calls end to end against the test cloud server, which each
 * test gets fresh through the CloudFixture field and loses in Dispose, together with any session
 * still open. A login through RzLogin sets MainStorage.Instance.CurrentUser, whose id and tokens
 * COPManager.Instance then builds requests from. Execute runs one request and asserts whether the
 * server accepted it, and Values pulls element texts out of the XML answer. Both managers are
 * process-wide singletons, so event handlers a test adds are removed in finally blocks, and the
 * assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.Properties;
using Xunit;

namespace Ixtelin.Tests
{
    /// <summary>
    /// 007's cloud jobs against the cloud stand-in, a fresh one for each test.
    /// </summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// Credentials expected to match an account in accounts.xml; the assertions below expect
        /// that account's nickname to be Tester and its endpoint to be home.
        /// </summary>
        private const string User = "user@ixtelin.test", Password = "secret";
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer starts a new server on a
        /// free port for every test and repoints Settings.Instance and the COP manager at its URL
        /// before any request is made.
        /// </summary>
        private readonly CloudFixture cloud = new CloudFixture();
        private readonly MainStorage storage = MainStorage.Instance;
        private readonly COPManager cop = COPManager.Instance;

        /// <summary>
        /// Runs after each test even when it fails, so a failed test leaves no logged-in user
        /// behind for the next one.
        /// </summary>
        public void Dispose()
        {
            cloud.Dispose();
        }

        /// <summary>
        /// A login as the program keeps it: the user name in base64.
        /// </summary>
        private static RzLogin Remembered(string userName)
        {
            // The name is UTF-8 encoded before base64; for example, "ab" becomes "YWI=".
            return new RzLogin(Convert.ToBase64String(Encoding.UTF8.GetBytes(userName)));
        }

        private IxtelinUser LogIn()
        {
            // Relies on Login having set the storage's current user by the time it returns
            // Success, because the next line reads it directly.
            Assert.Equal(LoginStatus.Success, Remembered(User).Login(Password).Status);
            return storage.CurrentUser;
        }

        private static XDocument Execute(COPRequest request, bool success = true)
        {
            // Success is only meaningful after Execute has run, so it is checked afterwards;
            // callers pass false for requests the server must reject.
            XDocument answer = request.Execute();
            Assert.Equal(success, request.Success);
            return answer;
        }

        private static List<string> Values(XDocument answer, string name)
        {
            // Descendants searches the whole answer at any depth and in document order, and a name
            // that is absent gives an empty list, which the deletion checks depend on.
            return answer.Descendants(name).Select(e => e.Value).ToList();
        }

        // The example does the caller's part: logs in, saves and reads a setting, the consent.
        [Fact]
        public void StorageExampleRunsAgainstTheCloud()
        {
            string output;
            // Runs the example as a separate process with the user, password and server URL as
            // arguments, then checks its exit code and the lines it printed.
            Assert.Equal(0, TestUtil.RunMono(Path.Combine(TestUtil.BinDir, "StorageExample.exe"), User + " " + Password + " " + cloud.Server.BaseUrl, out output));
            Assert.Contains("Login of " + User + ": Success Tester", output);
            Assert.Contains("Setting example/greeting: saved at ", output);
            Assert.Contains("Terms of service ixtelin-terms: consent True", output);
        }

        // S2: a good password, a wrong one, an account that must accept the terms of service
        // first; the remembered login; logging out ends the session at the cloud.
        [Fact]
        public void LogsInAndOutAcceptingTheTermsFirst()
        {
            // Events are recorded in order, so the final assertion checks both which events fired
            // and their sequence across all three logins.
            List<string> events = new List<string>();
            LoginComplete onLogin = u => events.Add("login " + u.NickName);
            LogoutBegin onLogoutBegin = u => events.Add("logout " + u.LoggedInAs);
            LogoutComplete onLogoutComplete = () => events.Add("logged out");
            storage.LoginComplete += onLogin;
            storage.LogoutBegin += onLogoutBegin;
            storage.LogoutComplete += onLogoutComplete;
            // The handlers are attached to the shared MainStorage singleton, so the finally block
            // detaches them even if an assertion fails.
            try
            {
                LoginResponse wrong = Remembered(User).Login("wrong");
                Assert.Equal(LoginStatus.InvalidData, wrong.Status);
                Assert.Equal(3101, wrong.ResponseCode);
                Assert.Null(storage.CurrentUser);

                IxtelinUser user = LogIn();
                Assert.Equal("Tester", user.NickName);
                Assert.True(user.AccessTokenExpirationDate > DateTime.Now);
                Assert.Equal("home", storage.AccountManager.FindAccount(User, storage.ProjectName).EndpointName);
                SavedCredentials saved = SavedCredentials.LoadCredentials();
                Assert.Equal(new[] { User, Password }, new[] { saved.UserName, saved.Password });
                Assert.NotEmpty(saved.RefreshToken);
                Assert.True(storage.Logout());
                Assert.Null(storage.CurrentUser);
                // After logout, the old session's token must no longer be accepted, so a request
                // built from the previous user object fails.
                Execute(cop.GetUserInfoRequest(user), false);

                // Login without a password uses the credentials saved by the first login, and it
                // must open a new session with a different server token.
                Assert.True(Remembered(User).Login());
                Assert.NotEqual(user.ServerToken, storage.CurrentUser.ServerToken);
                Assert.True(storage.Logout());

                RzLogin newcomer = Remembered("newcomer@ixtelin.test");
                // An account that still needs consent answers with the scope of the terms it must
                // accept. Those terms are then fetched, and passed to storage.Login to finish the
                // login.
                LoginResponse needsConsent = newcomer.Login("welcome");
                Assert.Equal(LoginStatus.NeedUserConsent, needsConsent.Status);
                Assert.Equal("ixtelin-terms", needsConsent.Scope);
                GetTosResponse tos = storage.GetIxtelinTOS(needsConsent.Scope);
                Assert.Equal(2, tos.ReadTokens.Count);
                Assert.Equal(LoginStatus.Success, storage.Login("welcome", newcomer, tos).Status);
                Assert.True(storage.Logout());

                // LoginComplete reports the nickname, while LogoutBegin reports the login id,
                // which is why the two entries for each user differ.
                Assert.Equal(new[] { "login Tester", "logout " + User, "logged out", "login Tester", "logout " + User, "logged out",
                    "login Newcomer", "logout newcomer@ixtelin.test", "logged out" }, events);
            }
            finally
            {
                storage.LoginComplete -= onLogin;
                storage.LogoutBegin -= onLogoutBegin;
                storage.LogoutComplete -= onLogoutComplete;
            }
        }

        // S3: the documents, the consent check, the newsletter, revoking; then with no one logged in.
        [Fact]
        public void TermsOfServiceConsentAndNewsletter()
        {
            // The terms documents can be fetched without a login. The default format yields local
            // HTML files, and index 1 is the second document.
            GetTosResponse html = storage.GetIxtelinTOS("ixtelin-terms");
            Assert.False(html.HasException);
            Assert.NotEmpty(html.ConsentToken);
            Assert.Contains("keeps your settings", File.ReadAllText(html.HTMLFiles[1]));
            GetTosResponse files = storage.GetIxtelinTOS("ixtelin-terms", TosFormat.FileDownload);
            Assert.Equal(2, files.ConsentUrls.Count);
            Assert.Contains("on your own machines", File.ReadAllText(files.ConsentFiles[0]));
            // An unknown scope is reported through HasException rather than by throwing.
            Assert.True(storage.GetIxtelinTOS("no-such-scope").HasException);

            LogIn();
            TosConsentResponse consent = storage.GetTOSConsent();
            Assert.True(consent.HasConsent);
            Assert.Equal("ixtelin-terms", consent.Scope);
            Assert.True(storage.GetNewsLetterConsent().HasConsent);
            Assert.True(storage.RevokeIxtelinTOS());
            Assert.False(storage.GetTOSConsent().HasConsent);
            storage.Logout();

            // With no one logged in, each call below must fail without throwing. The flag is
            // checked only after all three calls, so it proves that at least one of them raised
            // TokenRefreshingFailed.
            bool refreshFailed = false;
            RefreshTokenRefreshingFailed onFailed = () => refreshFailed = true;
            storage.TokenRefreshingFailed += onFailed;
            try
            {
                Assert.False(storage.GetTOSConsent().HasConsent);
                Assert.Equal("COPLogInError", storage.GetNewsLetterConsent().ErrorType);
                Assert.False(storage.RevokeIxtelinTOS());
                Assert.True(refreshFailed);
            }
            finally
            {
                storage.TokenRefreshingFailed -= onFailed;
            }
        }

        // S4: two files arrive; a missing file is named; the first arrival cancels a push.
        [Fact]
        public void PushesFilesToTheCloudAndCancels()
        {
            // File i holds 5000 * (i + 1) bytes of (b * 7 + i) cut to a byte; for example, b.bin
            // is 10000 bytes starting 1, 8, 15. Differing sizes and contents make any mixup
            // between files fail the byte comparison.
            string folder = TestUtil.NewFolder("s4");
            string[] names = { "a.log", "b.bin", "c.log", "d.log" };
            string[] files = names.Select(n => Path.Combine(folder, n)).ToArray();
            for (int i = 0; i < files.Length; i++)
                File.WriteAllBytes(files[i], Enumerable.Range(0, 5000 * (i + 1)).Select(b => (byte)(b * 7 + i)).ToArray());
            // Before any login, a push is refused with NotLoggedIn.
            Assert.Equal(BigDataPushStatus.NotLoggedIn, storage.BigDataPush(files[0]));

            LogIn();
            // Both files go up in one push with a single status, and the server's copy of b.bin
            // must match the local bytes exactly.
            Assert.Equal(BigDataPushStatus.Successful, storage.BigDataPush(new[] { files[0], files[1] }));
            Assert.Equal(File.ReadAllBytes(files[1]), cloud.Server.UploadedFile(User, "b.bin"));
            Assert.Equal(BigDataPushStatus.FailedFileNotExist, storage.BigDataPush(Path.Combine(folder, "missing.log")));

            BigDataPushStatus status = BigDataPushStatus.Pending;
            ManualResetEvent done = new ManualResetEvent(false);
            // The server raises Uploaded as each file arrives, so the push is cancelled right
            // after the first file. That is why c.log is stored and d.log is not.
            cloud.Server.Uploaded += (email, name) => storage.CancelBigDataPush();
            storage.BigDataPushAsync(new[] { files[2], files[3] }, s => { status = s; done.Set(); });
            // The callback sets the event from the push's own flow; a 30 second wait bounds a push
            // that never reports.
            Assert.True(done.WaitOne(30000));
            Assert.Equal(BigDataPushStatus.Cancelled, status);
            Assert.NotNull(cloud.Server.UploadedFile(User, "c.log"));
            Assert.Null(cloud.Server.UploadedFile(User, "d.log"));
        }

        // S5: the registered ids are found by a search; an empty list; too many entries.
        [Fact]
        public void SearchPutRegistersIds()
        {
            LogIn();
            SearchPutResponse put = storage.SearchPut(new List<ProviderInfo>
            {
                new ProviderInfo { Provider = Provider.Facebook, ProviderId = "fb-1001" },
                new ProviderInfo { Provider = Provider.Skype, ProviderId = "live:tester" }
            });
            Assert.True(put.Success);
            Assert.Equal(0, put.ResponseCode);
            // Only fb-1001 was registered, so searching for it and for fb-2002 finds one user; the
            // unknown id adds nothing.
            XDocument found = Execute(cop.GetSearchGetRequest(storage.CurrentUser, new List<string> { "fb-1001", "fb-2002" }, Provider.Facebook));
            Assert.Equal(new[] { "Tester" }, Values(found, "nickname"));

            Assert.True(storage.SearchPut(new List<ProviderInfo>()).Success);
            // One entry past the configured MaxSearchEntries must be refused, with the reason
            // listed in ErrorCodes.
            SearchPutResponse tooMany = storage.SearchPut(Enumerable.Range(0, Settings.Instance.MaxSearchEntries + 1)
                .Select(i => new ProviderInfo { Provider = Provider.LoL, ProviderId = "lol-" + i }).ToList());
            Assert.False(tooMany.Success);
            Assert.Contains("Too many entries", tooMany.ErrorCodes);
        }

        // S6: register with a phone and verify the sent code; log in; change the password.
        [Fact]
        public void RegistersVerifiesAndChangesPassword()
        {
            // Mismatched passwords make the plain registration fail before the phone registration
            // creates an account.
            Execute(cop.GetRegisterRequest(new RegisterUserRequest { ID = "plain@ixtelin.test", Password1 = "one", Password2 = "two" }), false);
            Execute(cop.GetRegisterRequestEx(new RegisterUserRequestEx { Email = "fresh@ixtelin.test", Phone = "15550199", Password = "first", Nickname = "Fresh" }));
            RzLogin fresh = Remembered("fresh@ixtelin.test");
            // A registered but unverified account cannot log in yet.
            Assert.Equal(LoginStatus.InvalidData, fresh.Login("first").Status);
            RegisterUserVerificationRequest verification = new RegisterUserVerificationRequest { Type = LoginTypes.Email, LoginID = "fresh@ixtelin.test", VerificationCode = "000" };
            Execute(cop.GetRegisterUserVerificationRequest(verification), false);
            // The Outbox holds the code the server issued for this login id; the wrong code has
            // already been refused on the line before.
            verification.VerificationCode = cloud.Server.Outbox["fresh@ixtelin.test"];
            Execute(cop.GetRegisterUserVerificationRequest(verification));

            Assert.Equal(LoginStatus.Success, fresh.Login("first").Status);
            IxtelinUser user = storage.CurrentUser;
            Assert.Equal("Fresh", user.NickName);
            ChangePasswordRequest change = new ChangePasswordRequest { ID = user.ServerID, Token = user.ServerToken, OldPassword = "first", NewPassword1 = "second", NewPassword2 = "other" };
            // Mismatched new passwords are refused. After the real change, only the new password
            // logs in.
            Execute(cop.GetChangePasswordRequest(change), false);
            change.NewPassword2 = "second";
            Execute(cop.GetChangePasswordRequest(change));
            storage.Logout();
            Assert.Equal(LoginStatus.InvalidData, fresh.Login("first").Status);
            Assert.Equal(LoginStatus.Success, fresh.Login("second").Status);
        }

        // S6: user info put, get and delete; the token of the login.
        [Fact]
        public void UserInfoAndTokenRequests()
        {
            IxtelinUser user = LogIn();
            // The put answer echoes the stored values, so the city can be read straight from it.
            XDocument put = Execute(cop.PutUserInfoRequest(user, new NameValueCollection { { "city", "Oslo" }, { "language", "nb" } }));
            Assert.Equal(new[] { "Oslo" }, Values(put, "city"));
            XDocument got = Execute(cop.GetUserInfoRequest(user));
            Assert.Equal(new[] { User }, Values(got, "s13788"));
            Assert.Equal(new[] { "nb" }, Values(got, "language"));
            Execute(cop.DeleteUserInfoRequest(user, "city"));
            Assert.Empty(Values(Execute(cop.GetUserInfoRequest(user)), "city"));
            // Deleting a key that is already gone is refused.
            Execute(cop.DeleteUserInfoRequest(user, "city"), false);

            // The token request checks the access token against the user id and answers with that
            // id; an unknown token is refused.
            XDocument token = Execute(cop.GetTokenRequest(user.ServerID, user.AccessToken));
            Assert.Equal(new[] { user.ServerID }, Values(token, "uuid"));
            Execute(cop.GetTokenRequest(user.ServerID, "not-a-token"), false);
        }

        // S6: cloud settings put, get, list and delete.
        [Fact]
        public void CloudSettingsRequests()
        {
            IxtelinUser user = LogIn();
            // Two settings go under keyboard and one under mouse, so the list at 637 can only be
            // checked with names from the keyboard path.
            Execute(cop.GetPutSettingRequest(user, new PutSettingRequest { Path = "keyboard", Name = "lighting", Data = "wave", Encoding = SettingEncoding.Text }));
            Execute(cop.GetPutSettingRequest(user, new PutSettingRequest { Path = "keyboard", Name = "layout", Data = "nordic" }));
            Execute(cop.GetPutSettingRequest(user, new PutSettingRequest { Path = "mouse", Name = "dpi", Data = "800" }));
            XDocument got = Execute(cop.GetGetSettingRequest(user, new GetSettingRequest { Path = "keyboard", Name = "lighting" }));
            Assert.Equal(new[] { "wave" }, Values(got, "s5337"));
            XDocument list = Execute(cop.GetGetSettingListRequest(user, "keyboard", "l*"));
            // The pattern l* matches lighting and layout. The Where drops any value equal to the
            // project name, so only the setting names are compared.
            Assert.Equal(new[] { "lighting", "layout" }, Values(list, "s14446").Where(n => n != storage.ProjectName));
            Execute(cop.GetDeleteSettingRequest(user, "keyboard", "lighting"));
            // Once deleted, the setting can no longer be read, and deleting it again fails.
            Execute(cop.GetGetSettingRequest(user, new GetSettingRequest { Path = "keyboard", Name = "lighting" }), false);
            Execute(cop.GetDeleteSettingRequest(user, "keyboard", "lighting"), false);
        }

        // S6: device plug-in, unplug and info; warranty register, get, put and delete.
        [Fact]
        public void DeviceAndWarrantyRequests()
        {
            IxtelinUser user = LogIn();
            List<IxtelinPlugin> plugins = new List<IxtelinPlugin>
            {
                new IxtelinPlugin { PID = 0x43, VID = 0x1532, SerialNumber = "KB-1" },
                new IxtelinPlugin { PID = 0x44, VID = 0x1532, SerialNumber = "MS-2" }
            };
            // Each answer lists the serials still plugged in: both after plugging them in, and
            // only MS-2 after unplugging KB-1.
            Assert.Equal(new[] { "KB-1", "MS-2" }, Values(Execute(cop.GetDevicePluginRequest(user, plugins)), "s13871"));
            Assert.Equal(new[] { "MS-2" }, Values(Execute(cop.GetDeviceUnplugRequest(user, plugins.Take(1).ToList())), "s13871"));
            IxtelinDevice keyboard = new IxtelinDevice(0x1532, 0x43);
            Assert.Equal(new[] { "false" }, Values(Execute(cop.GetDeviceInfoRequest(user, keyboard, "KB-1")), "plugged_in"));

            // Registering the keyboard's warranty turns its warranty_registered flag on, even
            // though the keyboard is now unplugged.
            WarrantyFileRequest register = new WarrantyFileRequest { DeviceList = new XElement("s5311", COPManager.DeviceElement(0x43, 0x1532, "KB-1")) };
            Execute(cop.GetRegisterWarrantyCommand(COPEndPoint.RegisterWarrantyPut, user, register));
            Assert.Equal(new[] { "true" }, Values(Execute(cop.GetDeviceInfoRequest(user, keyboard, "KB-1")), "warranty_registered"));
            WarrantyItem item = new WarrantyItem { ProductCode = "RZ-CASE", SerialNumber = "IT-9", PurchaseCountry = "NO", PurchaseDate = new DateTime(2020, 5, 1), WarrantyCode = "W-7" };
            Execute(cop.GetRegisterWarrantyPut(user, new userInfo("Tester", User), null, new WarrantyDevice[0], new[] { item }));
            // The listing holds the device's serial first, then the item's serial.
            Assert.Equal(new[] { "KB-1", "IT-9" }, Values(Execute(cop.GetRegisterWarrantyGet(user)), "s13871"));
            XDocument one = Execute(cop.GetRegisterWarrantyGet(user, null, new WarrantyDevice[0], new[] { item }));
            Assert.Equal(new[] { "W-7" }, Values(one, "s13961"));
            // Deleting by device leaves only the item, and deleting an item that was never
            // registered is refused.
            Execute(cop.GetRegisterWarrantyDelete(user, null, new[] { new WarrantyDevice { PID = 0x43, VID = 0x1532, SerialNumber = "KB-1" } }, new WarrantyItem[0]));
            Assert.Equal(new[] { "IT-9" }, Values(Execute(cop.GetRegisterWarrantyGet(user)), "s13871"));
            Execute(cop.GetRegisterWarrantyDelete(user, null, new WarrantyDevice[0], new[] { new WarrantyItem { SerialNumber = "nothing" } }), false);
        }
    }
}
