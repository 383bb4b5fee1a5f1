/*
 * Turns the cloud's login answers into LoginResponse and IxtelinUser objects, and gets OAuth
 * access tokens from the token service. A failed login keeps the cloud's status, and its code is
 * replaced by the first error code that ErrorMessages can translate; its status says whether the
 * credentials were wrong or the service failed. Both token paths post a form through RequestToken,
 * which adds the client id and turns connection failures, HTTP error bodies and unparsable JSON
 * into an AccessTokenResponse that carries an Error. The refresh path writes a new refresh token
 * back through SavedCredentials, which keeps one encrypted Credentials.xml per Windows user.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.Common.EmilyErrors;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.Properties;
using Newtonsoft.Json;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Builds login responses and users from the cloud's answers, and asks the OAuth token
    /// service for access tokens.
    /// </summary>
    internal static class LoginResponseBuilder
    {
        private static readonly ILogger logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built without calling the cloud: it asks the caller to get the user's consent for the
        /// given scope.
        /// </summary>
        internal static LoginResponse GetLoginResponseForTOSRequest(string userName, string scope)
        {
            return new LoginResponse { UserName = userName, NickName = string.Empty, Scope = scope, Status = LoginStatus.NeedUserConsent };
        }

        internal static LoginResponse GetLoginResponseForRejectAccount(string userName, string description)
        {
            // A null description becomes an empty message, so ResponseMessage is not null here.
            return new LoginResponse { UserName = userName, NickName = string.Empty, ResponseMessage = description ?? string.Empty, Status = LoginStatus.NotLoggedIn };
        }

        /// <summary>
        /// A failed login: the cloud's status, with the return code of its first known error.
        /// </summary>
        internal static LoginResponse GetLoginResponseForEdenLogin(XDocument document, MainStorage storage, LoginRequestExWithTOS request, COPRequest copRequest)
        {
            COPRequestStatus status = copRequest.StatusResponse.RequestStatus;
            // Starts from the cloud's errno and message; ErrorCodes is the same list object as the
            // status's, not a copy.
            LoginResponse response = new LoginResponse
            {
                UserName = request.Username,
                NickName = string.Empty,
                ResponseCode = status.Errno,
                ResponseMessage = status.Message,
                ErrorCodes = status.ErrorCodes,
                Status = LoginStatus.NotLoggedIn
            };
            // Example: with codes ["A", "B"] where only "B" has a COP return code, ResponseCode
            // becomes B's code; if no code is known, the cloud's errno stays.
            foreach (string errorCode in status.ErrorCodes)
            {
                int retCode;
                if (ErrorMessages.TryGetCOPRetCode(errorCode, out retCode))
                {
                    response.ResponseCode = retCode;
                    break;
                }
            }
            // A wrong login or password is checked first, so it wins over a server error; when
            // neither holds, the status stays NotLoggedIn.
            if (copRequest.InvalidLoginOrPassword)
                response.Status = LoginStatus.InvalidData;
            else if (storage.IsRequestHasServerError(copRequest))
                response.Status = LoginStatus.ServiceNotAvailable;
            return response;
        }

        /// <summary>
        /// The user of a successful login answer; with setupAccount the user's endpoint account
        /// is found or made too.
        /// </summary>
        internal static IxtelinUser GetIxtelinUserFromEdenResponse(EndpointAccountManager accountManager, string userName, XDocument document, bool setupAccount)
        {
            // First throws when the answer holds no user element, so only successful answers may
            // be passed in.
            XElement user = document.Descendants("user").First();
            // A missing id or token element gives null through the string cast; a missing nickname
            // falls back to the login name.
            IxtelinUser ixtelinUser = new IxtelinUser
            {
                LoggedInAs = userName,
                ServerID = (string)user.Element("id"),
                ServerToken = (string)user.Element("token"),
                NickName = (string)user.Element("nickname") ?? userName,
                LoginType = LoginTypeOf(userName)
            };
            string endpointName = (string)user.Element("endpoint_name");
            // The endpoint account is set up only when asked for and when the answer names an
            // endpoint; the hash is null if its element is absent.
            if (setupAccount && !string.IsNullOrEmpty(endpointName))
            {
                accountManager.SetupAccount(userName, Singleton<MainStorage>.Instance.ProjectName, endpointName, (string)user.Element("endpoint_hash"));
            }
            return ixtelinUser;
        }

        /// <summary>
        /// A login name is an email address or a phone number.
        /// </summary>
        internal static LoginTypes LoginTypeOf(string userName)
        {
            return userName.Contains("@") ? LoginTypes.Email : LoginTypes.Phone;
        }

        /// <summary>
        /// An access token for the session of a user who just logged in.
        /// </summary>
        internal static AccessTokenResponse GetAccessTokenResponse(IxtelinUser user, MainStorage storage)
        {
            // Trades the cloud session token for an OAuth token through the cop_token grant.
            return RequestToken(new NameValueCollection { { "grant_type", "cop_token" }, { "token", user.ServerToken } });
        }

        /// <summary>
        /// A new access token from the saved refresh token.
        /// </summary>
        internal static AccessTokenResponse GetAccessTokenResponse(MainStorage storage, SavedCredentials credentials)
        {
            // Without a saved refresh token no request is sent; the caller sees invalid_grant.
            if (string.IsNullOrEmpty(credentials.RefreshToken))
                return new AccessTokenResponse { Error = OAuthError.invalid_grant, ErrorDescription = "No refresh token" };
            AccessTokenResponse response = RequestToken(new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", credentials.RefreshToken } });
            // The refresh token is stored only when the call succeeded and the service sent a new
            // one; otherwise the old one stays in memory and on disk.
            if (response.Error == OAuthError.none && !string.IsNullOrEmpty(response.RefreshToken))
            {
                credentials.RefreshToken = response.RefreshToken;
                credentials.SaveCredentials();
            }
            return response;
        }

        private static AccessTokenResponse RequestToken(NameValueCollection form)
        {
            // Added here so both grant types send this client's id.
            form.Add("client_id", Settings.Instance.OAuthClientId);
            string answer;
            try
            {
                using (WebClient client = new WebClient())
                {
                    answer = Encoding.UTF8.GetString(client.UploadValues(Settings.Instance.OAuthServer + "token", form));
                }
            }
            catch (WebException ex)
            {
                logger.Error(ex, "Token request failed");
                // No response means the service was not reached; with a response, its body holds
                // the OAuth error JSON and is parsed below like a success.
                if (ex.Response == null)
                    return new AccessTokenResponse { Error = OAuthError.temporarily_unavailable, ErrorDescription = ex.Message };
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    answer = reader.ReadToEnd();
            }
            try
            {
                AccessTokenResponse response = JsonConvert.DeserializeObject<AccessTokenResponse>(answer);
                // Example: expires_in 3600 gives a date one hour from now on the local clock; a
                // missing expires_in stays 0 and gives the current time.
                response.ExpirationDate = DateTime.Now.AddSeconds(response.ExpiresIn);
                return response;
            }
            catch (JsonException ex)
            {
                // An answer that is not valid token JSON still yields a response the caller can
                // check through Error.
                return new AccessTokenResponse { Error = OAuthError.uknown_error, ErrorDescription = ex.Message };
            }
        }
    }

    /// <summary>
    /// The credentials of the last login, kept encrypted in the user's folder.
    /// </summary>
    public class SavedCredentials
    {
        /// <summary>
        /// Kept in the Ixtelin folder of the Windows user's application data, so each new save
        /// overwrites the credentials of the previous login.
        /// </summary>
        private const string FileName = "Credentials.xml";

        public string UserName { get; private set; }
        public string Password { get; private set; }
        /// <summary>
        /// Settable so the refresh path can store a new refresh token.
        /// </summary>
        public string RefreshToken { get; set; }

        public SavedCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        private static string FilePath
        {
            // Each read of the path also creates the folder when missing.
            get { return Path.Combine(Singleton<MainStorage>.Instance.WindowsUserFolder(new[] { MainStorage.StorageRootFolder }), FileName); }
        }

        public void SaveCredentials()
        {
            // The user name is stored plain; the password and refresh token go through
            // IxtelinCrypto.
            XElement saved = new XElement("SavedCredentials",
                new XElement("UserName", UserName),
                new XElement("Password", IxtelinCrypto.Encrypt(Password)),
                new XElement("RefreshToken", IxtelinCrypto.Encrypt(RefreshToken)));
            SafeFile.WriteAllText(FilePath, saved.ToString());
        }

        /// <summary>
        /// Null when none are saved or the file cannot be read.
        /// </summary>
        public static SavedCredentials LoadCredentials()
        {
            try
            {
                // A missing file and an unreadable one both give null, so callers cannot tell them
                // apart.
                if (!File.Exists(FilePath))
                    return null;
                XElement saved = XElement.Load(FilePath);
                return new SavedCredentials((string)saved.Element("UserName"), IxtelinCrypto.Decrypt((string)saved.Element("Password")))
                {
                    RefreshToken = IxtelinCrypto.Decrypt((string)saved.Element("RefreshToken"))
                };
            }
            catch (Exception)
            {
                // Any failure, a decryption failure included, is treated as no saved credentials.
                return null;
            }
        }
    }
}
