/*
 * Handles the login step that turns a username and password into saved credentials and OAuth
 * tokens, plus several account services that depend on those tokens. GetLoginResponse runs the COP
 * login request, maps its outcome to a LoginResponse and, on success, fetches tokens, persists the
 * credentials with the refresh token, rearms RefreshTimer and stores the access token on
 * CurrentUser. GetNewsLetterConsent and GetTOSConsent reuse CurrentUser's access token while it is
 * unexpired and otherwise call GetAccessToken, which rebuilds a token from the saved credentials
 * and reports token errors through callbacks. GetIxtelinTOS collects terms-of-service entries and
 * downloads their documents. The remaining members forward data pushes to the job from
 * GetBigDataPushJob, revoke consent and submit search entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ionic.Zip;
using System.Linq;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.Emily.Common.EmilyErrors;
using System.Xml.XPath;
using Ixtelin.Storage.Properties;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    public partial class MainStorage : Singleton<MainStorage>, IIxtelinStorage
    {
        //Gets the LoginResponse to SaveCredentials
        private LoginResponse GetLoginResponse(LoginRequestExWithTOS loginRequestdata)
        {
            // Any exception in the login flow, including from the COP request or from saving
            // credentials, is caught below and turned into a NotLoggedIn response instead of
            // propagating.
            try
            {

                logger.Info("E391 ");
                COPRequest copRequest = null;
                XDocument document = null;
                // A fresh login request is built and executed at most twice. The second attempt
                // happens only when the first neither succeeded nor reported an invalid login or
                // password or a TOS requirement, so those definite answers are never retried.
                // After the loop, copRequest and document hold the last attempt.
                for (int i = 0; i < 2; i++)
                {
                    copRequest = COPManager.Instance.GetLoginRequestExWithTOS(loginRequestdata);
                    document = copRequest.Execute();
                    if (copRequest.Success || copRequest.InvalidLoginOrPassword || copRequest.NeedTos)
                    {
                        break;
                    }
                }


                // On failure, a TOS requirement yields a response carrying the server's TOS scope.
                // Any other failure, including bad credentials, is built from the returned
                // document by LoginResponseBuilder.
                if (!copRequest.Success)
                {
                    if (copRequest.NeedTos)
                    {
                        logger.Error("E392 ");
                        return LoginResponseBuilder.GetLoginResponseForTOSRequest(loginRequestdata.Username, copRequest.TosScope);
                    }
                    else
                    {
                        logger.Error("E393 ");
                        return LoginResponseBuilder.GetLoginResponseForEdenLogin(document, this, loginRequestdata, copRequest);
                    }
                }
                else
                {
                    // The user is built from the server document before any OAuth token is
                    // requested for that user.
                    IxtelinUser ixtelinUser = LoginResponseBuilder.GetIxtelinUserFromEdenResponse(Singleton<MainStorage>.Instance.AccountManager, loginRequestdata.Username, document, true);

                    AccessTokenResponse atkResponse = LoginResponseBuilder.GetAccessTokenResponse(ixtelinUser, this);
                    // Token errors are checked in order. access_denied or unauthorized_client
                    // rejects the account, and consent_required asks for TOS with an empty scope.
                    // Only after those checks can a valid RzLogins entry let the login proceed,
                    // passing false instead of true, and in that case no credentials are saved and
                    // the refresh timer is not armed.
                    if (atkResponse.Error != OAuthError.none)
                    {
                        logger.Error("E394 " + atkResponse.ErrorDescription);

                        if (atkResponse.Error == OAuthError.access_denied || atkResponse.Error == OAuthError.unauthorized_client)
                        {
                            return LoginResponseBuilder.GetLoginResponseForRejectAccount(loginRequestdata.Username, atkResponse.ErrorDescription);
                        }

                        if (atkResponse.Error == OAuthError.consent_required)
                        {
                            return LoginResponseBuilder.GetLoginResponseForTOSRequest(loginRequestdata.Username, string.Empty);
                        }
                        if (RzLogins.IsValidLogin(new SavedCredentials(loginRequestdata.Username, loginRequestdata.Password)))
                        {
                            return GetLoginResponseForEdenLogin(loginRequestdata.Username, document, false);
                        }
                        return LoginResponseBuilder.GetLoginResponseForRejectAccount(loginRequestdata.Username, atkResponse.ErrorDescription);
                    }

                    //success
                    SavedCredentials savedCredentials = new SavedCredentials(loginRequestdata.Username, loginRequestdata.Password) { RefreshToken = atkResponse.RefreshToken };
                    logger.Info("E397 ");
                    // The refresh token is stored together with the username and password, which
                    // is what GetAccessToken later reads back through LoadCredentials.
                    savedCredentials.SaveCredentials();

                    // Schedules one refresh after RefreshTokenInterval. With Timeout.Infinite as
                    // the period, the timer does not repeat by itself.
                    RefreshTimer.Change(Settings.Instance.RefreshTokenInterval, Timeout.Infinite);

                    // The login response is built before the token is copied. The access token and
                    // its expiry are stored only if CurrentUser is not null at that point.
                    LoginResponse loginResponse = GetLoginResponseForEdenLogin(loginRequestdata.Username, document, true);

                    if (CurrentUser != null)
                    {
                        CurrentUser.AccessToken = atkResponse.AccessToken;
                        CurrentUser.AccessTokenExpirationDate = atkResponse.ExpirationDate;
                    }

                    return loginResponse;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "E395 Exception in HandleLoginResponse:");
                // The fallback response uses code 3802, the same code IsRequestHasServerError
                // looks for, and lists COPRequest.ServerErrorCode as its only error code.
                LoginResponse loginResponse = new LoginResponse();
                loginResponse.UserName = loginRequestdata.Username;
                loginResponse.NickName = String.Empty;
                loginResponse.ResponseCode = 3802;
                loginResponse.ResponseMessage = EmilyErrorMsg.GetErrorMessage(ex);
                loginResponse.ErrorCodes = new string[] { COPRequest.ServerErrorCode }.ToList();
                loginResponse.Status = LoginStatus.NotLoggedIn;
                return loginResponse;
            }

        }


        /// <summary>
        /// Returns true only for a failed request with at least one error code that ErrorMessages
        /// maps to COP return code 3802. Codes that cannot be mapped are skipped, and a successful
        /// request returns false without reading StatusResponse.
        /// </summary>
        public bool IsRequestHasServerError(COPRequest copRequest)
        {
            if (copRequest.Success) return false;
            for (int i = 0; i < copRequest.StatusResponse.RequestStatus.ErrorCodes.Count; i++)
            { int retCode; if (ErrorMessages.TryGetCOPRetCode(copRequest.StatusResponse.RequestStatus.ErrorCodes[i], out retCode)) { if (retCode == 3802) { return true; } } }
            return false;
        }


        /// <summary>
        /// Asks the newsletter service for consent using a bearer token. If no token can be
        /// obtained, it returns a COPLogInError response without calling the server.
        /// </summary>
        public NewsletterConsentResponse GetNewsLetterConsent()
        {
            Settings AppSetting = Settings.Instance;
            string NewsLetterConsentUrl = AppSetting.IxtelinNewsLetterConsentUrl;
            string accessToken = null;

            try
            {
                // The cached token is used only when it is non-blank and expires later than local
                // now. Otherwise GetAccessToken is asked for a fresh one, which may return null.
                if (CurrentUser != null && !String.IsNullOrWhiteSpace(CurrentUser.AccessToken) && CurrentUser.AccessTokenExpirationDate > DateTime.Now)
                    accessToken = CurrentUser.AccessToken;
                if (accessToken == null) accessToken = GetAccessToken();

                if (String.IsNullOrWhiteSpace(accessToken))
                {
                    return new NewsletterConsentResponse() { HasConsent = false, ConsentUrl = string.Empty, Error = "Please log in to check Newsletter Consent", ErrorType = "COPLogInError" };
                }

                var headers = new Dictionary<string, string>();
                headers.Add("Authorization", "Bearer " + accessToken);

                // Get HTTP response from URL.
                string httpGetResponse = HttpWebResponseUtility.CreateGetHttpResponse(headers, NewsLetterConsentUrl);
                logger.Info("GetNewsLetterStatus Response Json => {0}", httpGetResponse);

                // The server's JSON is deserialized as is. Any HTTP or parse exception yields
                // HasConsent false with ErrorType "Unknown" and the exception's message.
                return JsonConvert.DeserializeObject<NewsletterConsentResponse>(httpGetResponse);
            }
            catch (Exception ex)
            {
                logger.Info("GetNewsLetterStatus Exception with error {0}", ex.ToString());
                return new NewsletterConsentResponse() { HasConsent = false, ConsentUrl = string.Empty, Error = EmilyErrorMsg.GetErrorMessage(ex), ErrorType = "Unknown" };
            }

        }


        /// <summary>
        /// Builds a GetTosResponse from the TOS entries returned for the scope. Each entry's "read"
        /// token is always recorded. In FileDownload format, its "url" is also recorded as a
        /// consent URL and, when non-empty, fetched as a consent file; other formats download a
        /// non-empty url into a local HTML file.
        /// </summary>
        public GetTosResponse GetIxtelinTOS(string scope, TosFormat tosFormat = TosFormat.HTML)
        {
            TosResponse tosResponse = MiscRestUtility.GetIxtelinTOSFromEden(tosFormat, this, scope);

            GetTosResponse getTosResponse = new GetTosResponse(tosFormat);

            if (tosResponse != null)
            {
                getTosResponse.ConsentToken = tosResponse.ConsentToken;
                getTosResponse.HasException = tosResponse.HasException;
                getTosResponse.ErrorMessage = tosResponse.ErrorMessage;
                if (tosResponse.TosContent != null)
                {
                    // count numbers entries from 1 and rises for every entry, including ones with
                    // an empty url. So the second entry always maps to TOS_2.html even when the
                    // first entry was skipped.
                    int count = 1;
                    foreach (Dictionary<string, string> content in tosResponse.TosContent)
                    {
                        // Each entry is expected to contain both "read" and "url" keys, because
                        // the dictionary indexer is used directly and nothing in this method
                        // catches the exception it throws for a missing key.
                        getTosResponse.ReadTokens.Add(content["read"]);

                        if (tosFormat == TosFormat.FileDownload)
                        {
                            getTosResponse.ConsentUrls.Add(content["url"]);
                            logger.Info("entire tos consent url : {0}", content["url"]);
                        }

                        if (!String.IsNullOrEmpty(content["url"]))
                        {
                            if (tosFormat == TosFormat.FileDownload)
                            {
                                getTosResponse.ConsentFiles.Add(MiscRestUtility.GetConsentFileFromUrl(this, content["url"]));
                            }
                            else
                            {
                                getTosResponse.HTMLFiles.Add(DownloadTosFile(content["url"], count));
                            }

                        }

                        ++count;
                    }
                }
            }

            return getTosResponse;
        }

        /// <summary>
        /// Saves url as TOS_&lt;index&gt;.html in TosStorageFolderPath (index 3 gives TOS_3.html),
        /// creating the folder if needed and deleting any earlier file of that name first. Returns
        /// the path, or an empty string when any step throws, after logging the error at info
        /// level.
        /// </summary>
        private String DownloadTosFile(String url, int index)
        {
            String rootFolder = TosStorageFolderPath;
            String tosFileName = "TOS_" + index.ToString() + ".html";
            String filePath = Path.Combine(rootFolder, tosFileName);

            try
            {
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                using (System.Net.WebClient client = new System.Net.WebClient()) client.DownloadFile(url, filePath);
                logger.Info("TOS File Path : {0}", filePath);
                return filePath;
            }
            catch (Exception ex)
            {
                logger.Info("Error while downloading tos file {0}", ex.ToString());
            }

            return string.Empty;
        }

        public TosConsentResponse GetTOSConsent()
        {
            Settings AppSetting = Settings.Instance;
            string IxtelinTosUrl = AppSetting.IxtelinTosUrl;
            // The check URL is the configured TOS URL with its last four characters removed and
            // "/checkconsent" appended.
            string url = IxtelinTosUrl.Substring(0, IxtelinTosUrl.Length - 4) + "/checkconsent";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // servicecode travels in the separate headers argument, while the Authorization header
            // goes in consentHeaders. Both dictionaries are passed to CreateGetHttpResponse.
            headers["servicecode"] = COPUtils.ServiceCode();
            string accessToken = null;
            try
            {
                // A new token is fetched when there is no CurrentUser, or when its token is blank
                // or expires at or before now.
                if (CurrentUser == null)
                    accessToken = GetAccessToken();
                else
                {
                    accessToken = CurrentUser.AccessToken;
                    if (String.IsNullOrWhiteSpace(CurrentUser.AccessToken) || CurrentUser.AccessTokenExpirationDate <= DateTime.Now)
                        accessToken = GetAccessToken();
                }

                // With no token, and also after any exception, the result is a no-consent response
                // with an empty URL and scope and no error text.
                if (String.IsNullOrWhiteSpace(accessToken))
                {
                    return new TosConsentResponse() { HasConsent = false, ConsentUrl = string.Empty, Scope = string.Empty };
                }

                var consentHeaders = new Dictionary<string, string>();
                consentHeaders.Add("Authorization", "Bearer " + accessToken);

                // Get HTTP response from URL.
                string httpGetResponse = HttpWebResponseUtility.CreateGetHttpResponse(consentHeaders, url, headers);
                logger.Info("GetTOSConsent Response Json => {0}", httpGetResponse);
                return JsonConvert.DeserializeObject<TosConsentResponse>(httpGetResponse);
            }
            catch (Exception ex)
            {
                logger.Info("GetTOSConsent Exception with error {0}", ex.ToString());
            }
            return new TosConsentResponse() { HasConsent = false, ConsentUrl = string.Empty, Scope = string.Empty };

        }

        /// <summary>
        /// Exchanges the saved credentials for a new access token. Returns null when no credentials
        /// are saved or the exchange fails. On failure, invalid_grant calls
        /// InvokeTokenRefreshingFailedEvent, and consent_required invokes the needUserConsent
        /// callback if one is set. On success, the token and its expiry are copied to CurrentUser
        /// when it exists.
        /// </summary>
        private string GetAccessToken()
        {
            SavedCredentials savedCreds = SavedCredentials.LoadCredentials();
            if (savedCreds != null)
            {
                AccessTokenResponse atkResponse = LoginResponseBuilder.GetAccessTokenResponse(this, savedCreds);
                if (atkResponse.Error != OAuthError.none)
                {
                    logger.Error("E394 " + atkResponse.ErrorDescription);
                    if (atkResponse.Error == OAuthError.invalid_grant)
                    {
                        InvokeTokenRefreshingFailedEvent();
                    }
                    else if (atkResponse.Error == OAuthError.consent_required)
                    {
                        // Copying the delegate to a local first ensures the call uses the same
                        // value that passed the null check, even if another thread changes the
                        // field in between.
                        NeedUserConsentDelegate onNeedUserConsent = needUserConsent;
                        if (onNeedUserConsent != null)
                        {
                            onNeedUserConsent();
                        }
                    }
                    return null;
                }

                if (CurrentUser != null)
                {
                    CurrentUser.AccessToken = atkResponse.AccessToken;
                    CurrentUser.AccessTokenExpirationDate = atkResponse.ExpirationDate;
                }
                return atkResponse.AccessToken;
            }
            return null;
        }

        /// <summary>
        /// Subscribers are kept in the checkTOSConsent field and updated with compare-and-swap
        /// loops rather than a lock.
        /// </summary>
        public event CheckTOSConsentDelegate CheckTOSConsent
        {
            add
            {
                CheckTOSConsentDelegate current = checkTOSConsent;
                CheckTOSConsentDelegate expected;
                do
                {
                    expected = current;
                    CheckTOSConsentDelegate combined = (CheckTOSConsentDelegate)Delegate.Combine(expected, value);
                    // Lock-free subscribe. If another thread changed checkTOSConsent between the read and
                    // the exchange, the loop retries with the newer value, so no handler is lost.
                    current = Interlocked.CompareExchange(ref checkTOSConsent, combined, expected);
                }
                while (!ReferenceEquals(current, expected));
            }
            remove
            {
                CheckTOSConsentDelegate current = checkTOSConsent;
                CheckTOSConsentDelegate expected;
                do
                {
                    expected = current;
                    // Delegate.Remove returns null once the last handler is gone, so the field
                    // becomes null with no subscribers. Removing a handler that was never added
                    // leaves the list unchanged.
                    CheckTOSConsentDelegate remaining = (CheckTOSConsentDelegate)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref checkTOSConsent, remaining, expected);
                }
                while (!ReferenceEquals(current, expected));
            }
        }

        /// <summary>
        /// Revocation requires a current user whose status is Online_Connected. The account is
        /// identified by its ServerID in the Ixtelin-Consent-AccountId header.
        /// </summary>
        public bool RevokeIxtelinTOS()
        {
            if (Singleton<MainStorage>.Instance.CurrentUser == null || Singleton<MainStorage>.Instance.CurrentUser.Status != AccountStatus.Online_Connected)
            {
                return false;
            }

            Dictionary<string, String> headers = new Dictionary<string, String>();
            headers["Ixtelin-Consent-AccountId"] = Singleton<MainStorage>.Instance.CurrentUser.ServerID;

            String tosLink = Settings.Instance.IxtelinTosUrl;
            // Same rewrite as in GetTOSConsent, dropping the last four characters, but ending in
            // "/revokeconsent".
            String url = tosLink.Substring(0, tosLink.Length - 4) + "/revokeconsent";
            try
            {
                // A true result means only that RequestHttpsUrl did not throw. Its response is
                // ignored, and any exception maps to false.
                COPUtils.RequestHttpsUrl(null, url, headers);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public BigDataPushStatus BigDataPush(string dataFile)
        {
            // Runs on the caller's thread through the job from GetBigDataPushJob; the single path
            // is wrapped in a one-element array.
            return this.GetBigDataPushJob().Push(new string[] { dataFile });
        }

        public BigDataPushStatus BigDataPush(string[] dataFileList)
        {
            return this.GetBigDataPushJob().Push(dataFileList);
        }

        public void BigDataPushAsync(string dataFile, BigDataPushCompleteDelegate onPushComplete)
        {
            string[] dataFileList = new string[] { dataFile };
            this.BigDataPushAsync(dataFileList, onPushComplete);
        }

        public void BigDataPushAsync(string dataFile, IntPtr onPushComplete)
        {
            string[] dataFileList = new string[] { dataFile };
            this.BigDataPushAsync(dataFileList, onPushComplete);
        }


        public void BigDataPushAsync(string[] dataFileList, BigDataPushCompleteDelegate onPushComplete)
        {

            // Each call starts a new foreground thread running _BigDataPush and returns at once.
            // The push status reaches the caller only through onPushComplete.
            Thread th_push = new Thread(delegate() { this._BigDataPush(dataFileList, onPushComplete); });
            th_push.Start();
        }

        public void BigDataPushAsync(string[] dataFileList, IntPtr onPushComplete)
        {

            // Same as the delegate overload, except the callback is a native function pointer
            // handed to _BigDataPushIntPtr.
            Thread th_push = new Thread(delegate() { this._BigDataPushIntPtr(dataFileList, onPushComplete); });
            th_push.Start();
        }


        public void CancelBigDataPush()
        {
            // Sets a flag on the job from GetBigDataPushJob; this method does not wait for a
            // running push to stop.
            this.GetBigDataPushJob().ExecutionCancelled = true;
        }

        /// <summary>
        /// Returns -1 when no user is logged in or the list exceeds MaxSearchEntries; a limit of
        /// zero or less disables that check. A null or empty list returns code 0 with Success true,
        /// without contacting the server.
        /// </summary>
        public SearchPutResponse SearchPut(List<ProviderInfo> providerInfo)
        {
            SearchPutResponse response = new SearchPutResponse();
            response.Success = false;

            if (CurrentUser == null)
            {
                response.ResponseCode = -1;
                return response;
            }

            if (providerInfo == null || providerInfo.Count == 0)
            {
                response.ResponseCode = 0;
                response.Success = true;
                return response;
            }

            int maxEntries = Settings.Instance.MaxSearchEntries;
            if (maxEntries > 0 && providerInfo.Count > maxEntries)
            {
                response.ResponseCode = -1;
                response.ErrorCodes.Add("Too many entries");
                return response;
            }

            COPRequest copRequest = COPManager.Instance.GetSearchPutRequest(CurrentUser, providerInfo);
            copRequest.Execute();
            // Success mirrors the COP request. Code, message and error codes are copied only when
            // a status response with a RequestStatus exists; otherwise the values the new
            // SearchPutResponse was created with remain.
            response.Success = copRequest.Success;
            if (copRequest.StatusResponse != null && copRequest.StatusResponse.RequestStatus != null)
            {
                response.ResponseCode = copRequest.StatusResponse.RequestStatus.Errno;
                response.ResponseMessage = copRequest.StatusResponse.RequestStatus.Message;
                response.ErrorCodes = copRequest.StatusResponse.RequestStatus.ErrorCodes;
            }
            return response;
        }
    }
}
