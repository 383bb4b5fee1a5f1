/*
 * Part of the MainStorage singleton that holds the current user and the program's folders,
 * settings, login, logout and big data push. A setting is a plain file named after its key in the
 * folder a StorageSpecification names. A login is checked offline against the remembered logins,
 * or sent to the cloud with any accepted terms-of-service tokens; success makes the user current,
 * gives it a home folder, raises LoginComplete and remembers the login. Logout raises LogoutBegin
 * while the user is still current, ends an online session at the cloud, stops the token refresh
 * timer, clears the user and raises LogoutComplete. The refresh timer and CurrentAccessToken both
 * get new tokens through GetAccessToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.Properties;

namespace Ixtelin.Storage
{
    public partial class MainStorage
    {
        /// <summary>
        /// The folder under the user's or the machine's application data that holds all storage.
        /// </summary>
        public const string StorageRootFolder = "Ixtelin";

        private static readonly ILogger logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the handlers of the NeedUserConsent event through its explicit accessors.
        /// </summary>
        private NeedUserConsentDelegate needUserConsent;
        private CheckTOSConsentDelegate checkTOSConsent;
        /// <summary>
        /// Created stopped (due time and period Infinite); when started, its callback calls
        /// GetAccessToken on a thread-pool thread. Logout stops it.
        /// </summary>
        private readonly Timer RefreshTimer;
        private BigDataPushJob bigDataPushJob;
        private EndpointAccountManager accountManager;

        public event LoginComplete LoginComplete;
        public event LogoutBegin LogoutBegin;
        public event LogoutComplete LogoutComplete;
        public event RefreshTokenRefreshingFailed TokenRefreshingFailed;

        public event NeedUserConsentDelegate NeedUserConsent
        {
            add { needUserConsent += value; }
            remove { needUserConsent -= value; }
        }

        /// <summary>
        /// Private: the class is reached through Singleton&lt;MainStorage&gt;.Instance.
        /// </summary>
        private MainStorage()
        {
            // Emily until the program sets its own project.
            Project = Storage_Project.Emily;
            RefreshTimer = new Timer(state => GetAccessToken(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public IxtelinUser CurrentUser { get; private set; }

        /// <summary>
        /// The program whose storage this is; a program sets it once at its start.
        /// </summary>
        public Storage_Project Project { get; set; }

        public string ProjectName
        {
            get { return Project.ToString(); }
        }

        public EndpointAccountManager AccountManager
        {
            // Created on first access and then reused.
            get { return accountManager ?? (accountManager = new EndpointAccountManager()); }
        }

        /// <summary>
        /// The folder that the spec names, created when missing.
        /// </summary>
        public string StorageFolder(StorageSpecification spec)
        {
            string folder = spec.FolderName;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The current user's folder of this project.
        /// </summary>
        public string ProjectFolder()
        {
            // The per-user folder of the current Project.
            return StorageFolder(new StorageSpecification { UserPreference = Storage_UserPreference.PerUser, Project = Project });
        }

        /// <summary>
        /// A folder under the Windows user's application data, created when missing.
        /// </summary>
        public string WindowsUserFolder(string[] paths)
        {
            // Example: {"Ixtelin", "TOS"} gives <AppData>\Ixtelin\TOS; an empty array gives the
            // application data folder itself.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (string path in paths)
                folder = Path.Combine(folder, path);
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal string TosStorageFolderPath
        {
            get { return WindowsUserFolder(new[] { StorageRootFolder, "TOS" }); }
        }

        /// <summary>
        /// A setting is one file, named after its key, in the spec's folder.
        /// </summary>
        public bool ReadSetting(StorageSpecification spec, string key, out string value)
        {
            value = null;
            // Unlike WriteSetting, no folder is created here, so a missing folder reads as a
            // missing setting.
            string path = Path.Combine(spec.FolderName, key);
            if (!File.Exists(path))
                return false;
            try
            {
                value = File.ReadAllText(path);
                return true;
            }
            catch (Exception ex)
            {
                // A read failure after the existence check leaves value null and returns false.
                logger.Error(ex, "ReadSetting {0}", path);
                return false;
            }
        }

        public bool ReadSetting(StorageSpecification spec, string key, out int value)
        {
            string text;
            value = 0;
            // Example: a file holding "42" gives true and 42; "abc" or a missing file gives false
            // and 0.
            return ReadSetting(spec, key, out text) && int.TryParse(text, out value);
        }

        public bool WriteSetting(StorageSpecification spec, string key, string value)
        {
            try
            {
                // StorageFolder creates the folder first; a null value writes an empty file, which
                // reads back as "" and fails the int overload.
                SafeFile.WriteAllText(Path.Combine(StorageFolder(spec), key), value ?? string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "WriteSetting {0}", key);
                return false;
            }
        }

        public bool WriteSetting(StorageSpecification spec, string key, int value)
        {
            return WriteSetting(spec, key, value.ToString());
        }

        /// <summary>
        /// Logs in with the saved credentials of a remembered login.
        /// </summary>
        public LoginResponse Login(RzLogin login)
        {
            // The login carries its user name as base64 UTF-8 text, decoded before the comparison.
            string userName = login.UserName.Base64ToChar();
            SavedCredentials credentials = SavedCredentials.LoadCredentials();
            // User names compare case-insensitively; saved credentials of another user give
            // NoCredentials without a cloud call.
            if (credentials == null || !string.Equals(credentials.UserName, userName, StringComparison.OrdinalIgnoreCase))
            {
                return new LoginResponse { UserName = userName, Status = LoginStatus.NoCredentials };
            }
            return Login(credentials.Password, login);
        }

        /// <summary>
        /// Logs in online, or offline for an offline login whose saved credentials match. A login
        /// that must accept the terms of service first passes the accepted terms as consent.
        /// </summary>
        public LoginResponse Login(string password, RzLogin login, GetTosResponse consent = null)
        {
            string userName = login.UserName.Base64ToChar();
            LoginResponse response;
            // An offline login is checked only against the remembered logins; the cloud is not
            // called.
            if (login.Mode == AccountMode.Offline)
            {
                if (!RzLogins.IsValidLogin(new SavedCredentials(userName, password)))
                    return LoginResponseBuilder.GetLoginResponseForRejectAccount(userName, "Invalid offline login");
                // An offline user has no server id or token, and its nickname is the login name.
                SetCurrentUser(new IxtelinUser { LoggedInAs = userName, NickName = userName, Status = AccountStatus.Offline });
                response = new LoginResponse { UserName = userName, NickName = userName, Status = LoginStatus.Success };
            }
            else
            {
                // Without consent the consent token is empty; when no read tokens are given, the
                // list holds one empty string, so it is never empty.
                LoginRequestExWithTOS request = new LoginRequestExWithTOS(userName, password,
                    consent == null ? string.Empty : consent.ConsentToken,
                    consent == null || consent.ReadTokens.Count == 0 ? new List<string> { string.Empty } : consent.ReadTokens);
                request.Type = LoginResponseBuilder.LoginTypeOf(userName);
                response = GetLoginResponse(request);
            }
            // Only a successful login is remembered, so a failed attempt leaves the last
            // remembered login in place.
            if (response.Status == LoginStatus.Success)
                SaveLogin(login);
            return response;
        }

        /// <summary>
        /// Remembers the login, as the last one.
        /// </summary>
        public void SaveLogin(RzLogin login)
        {
            RzLogins.Load().saveLogin(login);
        }

        /// <summary>
        /// Makes the user of a successful cloud login current.
        /// </summary>
        private LoginResponse GetLoginResponseForEdenLogin(string userName, XDocument document, bool connected)
        {
            // Passes false, so this path does not set up the endpoint account.
            IxtelinUser user = LoginResponseBuilder.GetIxtelinUserFromEdenResponse(AccountManager, userName, document, false);
            user.Status = connected ? AccountStatus.Online_Connected : AccountStatus.Online_Disconnected;
            SetCurrentUser(user);
            return new LoginResponse { UserName = userName, NickName = user.NickName, ResponseCode = 0, Status = LoginStatus.Success };
        }

        private void SetCurrentUser(IxtelinUser user)
        {
            // The home folder <AppData>\Ixtelin\<login name> is created now; CurrentUser is set
            // before handlers run, so they see the new user.
            user.UserAccount = new IxtelinUserAccount { HomeFolder = WindowsUserFolder(new[] { StorageRootFolder, user.LoggedInAs }) };
            CurrentUser = user;
            // Copied to a local first, so a handler removed between the null check and the call
            // cannot make it a null call.
            LoginComplete handler = LoginComplete;
            if (handler != null)
                handler(user);
        }

        /// <summary>
        /// Ends the session: tells the cloud, forgets the user and the token refresh.
        /// </summary>
        public bool Logout()
        {
            IxtelinUser user = CurrentUser;
            // Without a current user nothing is raised and the result is false.
            if (user == null)
                return false;
            LogoutBegin begin = LogoutBegin;
            if (begin != null)
                begin(user);
            bool success = true;
            // An offline user has no cloud session, so success stays true; for an online user the
            // local logout goes on even if the cloud request fails.
            if (user.Status != AccountStatus.Offline)
            {
                COPRequest request = COPManager.Instance.GetLogoutRequest(user);
                request.Execute();
                success = request.Success;
            }
            // The refresh timer is stopped before the user is cleared.
            RefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
            CurrentUser = null;
            LogoutComplete complete = LogoutComplete;
            if (complete != null)
                complete();
            return success;
        }

        private void InvokeTokenRefreshingFailedEvent()
        {
            RefreshTokenRefreshingFailed handler = TokenRefreshingFailed;
            if (handler != null)
                handler();
        }

        private BigDataPushJob GetBigDataPushJob()
        {
            // Created on first use; every push then goes through the same job.
            return bigDataPushJob ?? (bigDataPushJob = new BigDataPushJob(this));
        }

        private void _BigDataPush(string[] dataFileList, BigDataPushCompleteDelegate onPushComplete)
        {
            // Push runs on the calling thread, and the callback, when given, gets its status after
            // Push returns.
            BigDataPushStatus status = GetBigDataPushJob().Push(dataFileList);
            if (onPushComplete != null)
                onPushComplete(status);
        }

        /// <summary>
        /// The native caller's callback takes the status as an int.
        /// </summary>
        private void _BigDataPushIntPtr(string[] dataFileList, IntPtr onPushComplete)
        {
            // A zero pointer means no callback; any other pointer is wrapped as a delegate, so the
            // native function must stay valid until the push completes.
            BigDataPushCompleteDelegate callback = onPushComplete == IntPtr.Zero ? null
                : (BigDataPushCompleteDelegate)Marshal.GetDelegateForFunctionPointer(onPushComplete, typeof(BigDataPushCompleteDelegate));
            _BigDataPush(dataFileList, callback);
        }

        internal string CurrentAccessToken()
        {
            // The stored token is used only when a user is current, the token is not blank and it
            // has not expired; every other case asks GetAccessToken.
            if (CurrentUser != null && !string.IsNullOrWhiteSpace(CurrentUser.AccessToken) && CurrentUser.AccessTokenExpirationDate > DateTime.Now)
                return CurrentUser.AccessToken;
            return GetAccessToken();
        }
    }
}
