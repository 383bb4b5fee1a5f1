/*
 * Builds the XML bodies for requests to the COP server and keeps the table that maps each
 * COPEndPoint to a URL. Each builder creates a COPRequest with an endpoint and POST, then fills
 * RequestData with an XDocument. That document has one root element, which usually holds a
 * credentials block and then sections for devices, settings, providers or warranty data.
 * InitializeServer builds the endpoint table from the server URL, a shortened prefix of it and two
 * Settings values. The indexer runs InitializeServer with Settings values the first time any URL
 * is read. The static constructor sets up string lookup, logging, certificate data and excluded
 * names once, and each instance hooks the certificate callback into ServicePointManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.XPath;
using DeviceInterop;
using Ixtelin.Storage.Properties;
using Ixtelin.Emily.Common;
using SmartAssembly.Delegates;
using SmartAssembly.HouseOfCards;

namespace Ixtelin.Storage.COPProtocol
{
    public partial class COPManager : Singleton<COPManager> 
    {
        /// <summary>
        /// Created in the static constructor and named after this class. InitializeServer writes
        /// the chosen server URL and timeout through it.
        /// </summary>
        internal static readonly ILogger Logger;
        /// <summary>
        /// Stays null until InitializeServer runs, and the indexer uses that null to start lazy
        /// setup. Each InitializeServer call replaces the whole dictionary, so no endpoint from an
        /// earlier server stays behind.
        /// </summary>
        private Dictionary<COPEndPoint, string> endPointUrls;
        /// <summary>
        /// Holds milliseconds, going by the 10-second minimum check in InitializeServer. It stays 0
        /// until InitializeServer runs, and EmilyTimeout returns it as it is.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Holds the base URL after InitializeServer adds its suffix. Every relative endpoint is
        /// joined straight onto this value, and EmilyServer takes its host from it.
        /// </summary>
        private string serverUrl;
        /// <summary>
        /// A single delegate built once in the static constructor, so every instance constructor
        /// adds the same ValidateServerCertificate target to ServicePointManager.
        /// </summary>
        private static RemoteCertificateValidationCallback CertificateValidationCallback;
        /// <summary>
        /// Filled once per process in the static constructor and shared by every instance.
        /// </summary>
        private static X509Certificate2Collection TrustedCertificates;
        /// <summary>
        /// Holds two element names that both PutUserInfoRequest overloads drop. Incoming names are
        /// lowercased before the check, so an entry matches only if it is stored in lowercase.
        /// </summary>
        private static string[] ExcludedNames;
        /// <summary>
        /// Every element name, XML declaration part, error message and URL suffix in this class
        /// comes from this delegate. It must therefore be set before the static constructor builds
        /// ExcludedNames and before any builder runs.
        /// </summary>
        [NonSerialized]
        internal static GetString StringResolver;

        /// <summary>
        /// Adds an email or phone login to an account. It sends the server ID and token, then a
        /// nested element with the login under a tag that depends on its type and a fixed action
        /// value. GetRemoveLoginRequest builds the same shape with a different action value and
        /// endpoint.
        /// </summary>
        public COPRequest GetAddLoginRequest(AddRemoveLoginRequest request)
        {
            // Starts as null, but every path through the switch below either sets it or throws, so
            // it is never null when the body is built.
            string loginTag = null;

            // Only Email and Phone are accepted. Any other LoginTypes value throws
            // ArgumentOutOfRangeException before a request object exists, so the caller never gets
            // a half-built request. The same switch is repeated in five other builders and must
            // stay in step with them.
            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Add the request for Login add
            var COPRequest = new COPRequest(COPEndPoint.LoginAddPh, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), request.ServerID),
                                    new XElement(StringResolver(5302), request.ServerToken),
                                    new XElement(
                                        StringResolver(36042),
                                        new XElement(loginTag, request.LoginID),
                                        new XElement(StringResolver(36051), StringResolver(36060))
                                    )
                                )
                            )
                        );


            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Sends the old password and both copies of the new one exactly as given. This method does
        /// not check that the two new copies match.
        /// </summary>
        public COPRequest GetChangePasswordRequest(ChangePasswordRequest request)
        {
            // Add the request for EmilyServer Change Password
            var COPRequest = new COPRequest(COPEndPoint.ChangePassword, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), request.ID),
                                    new XElement(StringResolver(5302), request.Token),
                                    new XElement(StringResolver(36065), request.OldPassword),
                                    new XElement(StringResolver(36078), request.NewPassword1),
                                    new XElement(StringResolver(36091), request.NewPassword2)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Builds a credentials block plus a device list with one entry holding PID, VID and serial
        /// number. The serial comes from the parameter, not from the device object.
        /// </summary>
        public COPRequest GetDeviceInfoRequest(IxtelinUser user, IxtelinDevice device, string serialNumber)
        {
            // Add the request for EmilyServer Device Info
            var COPRequest = new COPRequest(COPEndPoint.DeviceInfoGet, COPAction.POST);

            var currentProject = Singleton<MainStorage>.Instance.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                        ),
                                new XElement(StringResolver(5311),
                                    new XElement(StringResolver(5328),
                                        new XElement(StringResolver(12094), device.PID),
                                        new XElement(StringResolver(13866), device.VID),
                                        new XElement(StringResolver(13871), serialNumber)
                                    )
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Both IxtelinPlugin list overloads hand off to CreatePluginRequest. They differ only in
        /// the endpoint, DevicePluginGet here and DevicePluginDelete for unplug.
        /// </summary>
        public COPRequest GetDevicePluginRequest(IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            return CreatePluginRequest(COPEndPoint.DevicePluginGet, user, pluginList);
        }

        /// <summary>
        /// Same call as the get variant above, but with the delete endpoint, so both bodies come
        /// from one place.
        /// </summary>
        public COPRequest GetDeviceUnplugRequest(IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            return CreatePluginRequest(COPEndPoint.DevicePluginDelete, user, pluginList);
        }

        /// <summary>
        /// The RzDevice overloads pass this manager and the endpoint to
        /// NativeMethods.BuildDevicePluginRequest, which builds the whole request.
        /// </summary>
        public COPRequest GetDevicePluginRequest(IxtelinUser user, IEnumerable<RzDevice> deviceList)
        {
            return NativeMethods.BuildDevicePluginRequest(deviceList, user, this, COPEndPoint.DevicePluginGet);
        }

        /// <summary>
        /// Mirrors the RzDevice get overload above with only the endpoint changed.
        /// </summary>
        public COPRequest GetDeviceUnplugRequest(IxtelinUser user, IEnumerable<RzDevice> deviceList)
        {
            return NativeMethods.BuildDevicePluginRequest(deviceList, user, this, COPEndPoint.DevicePluginDelete);
        }

        /// <summary>
        /// Logs in with credentials only: the account name under the tag for its login type, plus
        /// the password. The request goes to LoginPh, whose URL InitializeServer builds from the
        /// shortened server prefix and not from the full serverUrl.
        /// </summary>
        public COPRequest GetLoginRequestEx(LoginRequestEx request)
        {
            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Add the request for Login Extn
            var COPRequest = new COPRequest(COPEndPoint.LoginPh, COPAction.POST);

            // The body holds only the credentials block. GetLoginRequestExt and
            // GetLoginRequestExWithTOS start with the same block and add their own sections after
            // it.
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(loginTag, request.Username),
                                    new XElement(StringResolver(18558), request.Password)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Posts to LoginEx, whose URL is built from Settings.EmilyServerEx rather than serverUrl.
        /// After the credentials it adds a nested section with request.Figerprint and a final
        /// element with a fixed value. GetLogoutRequest sends the same final element when
        /// user.LoginExt is set.
        /// </summary>
        public COPRequest GetLoginRequestExt(LoginRequestExt request)
        {
            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Add the request for EmilyServer Login Extn
            var COPRequest = new COPRequest(COPEndPoint.LoginEx, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(loginTag, request.Username),
                                    new XElement(StringResolver(18558), request.Password)
                                ),
                                new XElement(StringResolver(36104),
                                    new XElement(StringResolver(36117),
                                        new XElement(StringResolver(36130), request.Figerprint)
                                    )
                                ),
                                new XElement(StringResolver(36147), StringResolver(36164))
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Uses the same LoginPh endpoint and credentials block as GetLoginRequestEx. It adds a
        /// section that carries the joined read tokens and the consent token.
        /// </summary>
        public COPRequest GetLoginRequestExWithTOS(LoginRequestExWithTOS request)
        {
            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Add the request for Login Extn
            var COPRequest = new COPRequest(COPEndPoint.LoginPh, COPAction.POST);

            // Index 0 is read before any count check, so ReadTokens must hold at least one entry
            // or this line throws.
            var display = request.ReadTokens[0];

            // A single token is sent as it is, with no separator.
            if (request.ReadTokens.Count > 1)
            {
                // Appends the separator and then the next token for each index from 1 to Count-1.
                // For tokens "a", "b", "c" and separator S the result is "a"+S+"b"+S+"c", the same
                // as string.Join.
                for (var i = 1; i <= request.ReadTokens.Count - 1; i++)
                {
                    display = string.Concat(display, StringResolver(6382));
                    display = string.Concat(display, request.ReadTokens[i]);
                }
            }

            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(loginTag, request.Username),
                                    new XElement(StringResolver(18558), request.Password)
                                ),
                                new XElement(StringResolver(36173),
                                    new XElement(StringResolver(36178), display),
                                    new XElement(StringResolver(36195), request.ConsentToken)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Sends the login ID under the tag for its type, plus the verification code, to
        /// RegisterUserPhVerification. Unlike GetResendVerificationRequest, the body has no region
        /// element.
        /// </summary>
        public COPRequest GetRegisterUserVerificationRequest(RegisterUserVerificationRequest request)
        {
            // Add the request for EmilyServer Login
            var COPRequest = new COPRequest(COPEndPoint.RegisterUserPhVerification, COPAction.POST);

            var COPRegionPhrase = CLocalization.Instance.COPRegionPhrase;

            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(loginTag, request.LoginID),
                                    new XElement(StringResolver(36216), request.VerificationCode)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Picks the endpoint in this order. LoginExt wins whatever LoginType is, then Email goes
        /// to Logout, and every other type, Phone included, goes to LogoutPh.
        /// </summary>
        public COPRequest GetLogoutRequest(IxtelinUser user)
        {
            COPRequest COPRequest;

            // Add the request for EmilyServer Logout
            if (user.LoginExt)
            {
                // The LogoutEx URL comes from Settings.EmilyServerEx, the same base that
                // GetLoginRequestExt posts to.
                COPRequest = new COPRequest(COPEndPoint.LogoutEx, COPAction.POST);
            }
            else if (user.LoginType == LoginTypes.Email)
            {
                COPRequest = new COPRequest(COPEndPoint.Logout, COPAction.POST);
            }
            else
            {
                // Any LoginType other than Email lands here, so a new login type would log out
                // through the phone endpoint unless a branch is added above.
                COPRequest = new COPRequest(COPEndPoint.LogoutPh, COPAction.POST);
            }

            // Append the request body
            if (user.LoginExt)
            {
                // The extended body repeats the final fixed element from GetLoginRequestExt, so
                // the logout matches the shape of the login that opened the session.
                COPRequest.RequestData = new XDocument(
                    new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                    new XElement(StringResolver(2455),
                        new XElement(StringResolver(2460),
                            new XElement(StringResolver(5297), user.ServerID),
                            new XElement(StringResolver(5302), user.ServerToken)
                        ),
                        new XElement(StringResolver(36147), StringResolver(36164))
                    )
                );
            }
            else
            {
                // The standard and phone logouts share this plain credentials body and differ only
                // in the endpoint chosen above.
                COPRequest.RequestData = new XDocument(
                    new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                    new XElement(StringResolver(2455),
                        new XElement(StringResolver(2460),
                            new XElement(StringResolver(5297), user.ServerID),
                            new XElement(StringResolver(5302), user.ServerToken)
                        )
                    )
                );
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Runs once, before the first use of COPManager. The order matters: the string delegate is
        /// set up first, because ExcludedNames calls StringResolver a few lines further down.
        /// </summary>
        static COPManager()
        {
            // Has to stay the first statement, since every StringResolver call below depends on
            // the delegate being ready.
            Strings.CreateGetStringDelegate(typeof(COPManager));

            // Inside a static constructor GetCurrentMethod returns that constructor, whose
            // DeclaringType is COPManager, so the logger is named after this class.
            Logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Built once and kept in a static field, so each instance constructor adds this same
            // delegate.
            CertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

            // Exactly two names are excluded. Both PutUserInfoRequest overloads lowercase each
            // incoming name with the invariant culture before checking against this array.
            ExcludedNames = new string[]
            {
              StringResolver(36241),
              StringResolver(36246)
            };

            // Loaded once per process and shared by every instance.
            TrustedCertificates = NativeMethods.GetTrustedCertificates();
        }

        /// <summary>
        /// ServerCertificateValidationCallback is process-wide. From here on, the callback takes
        /// part in server certificate checks for every ServicePointManager-based HTTPS call in the
        /// process, not only COP calls. The += operator combines delegates, so each new instance
        /// adds one more copy. If other handlers are also registered, the result of the last one
        /// invoked is the one that counts.
        /// </summary>
        internal COPManager()
        {
            ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCallback;
        }

        /// <summary>
        /// Sets the server URL and timeout, then rebuilds the whole endpoint table from four bases:
        /// serverUrl, a shortened prefix of it, Settings.Manifest2Server and
        /// Settings.EmilyServerEx. The default timeout of 0 always falls back to Settings.
        /// </summary>
        public void InitializeServer(string emilyServer, int emilyTimeout = 0 /* 0s */)
        {
            // Store server and timeout values
            if (string.IsNullOrEmpty(emilyServer))
            {
                // A null or empty argument falls back to Settings.EmilyServer. That setting must
                // not be null, or the EndsWith call below throws.
                emilyServer = Settings.Instance.EmilyServer;
            }

            // The suffix is added only when it is missing, so a URL that already ends with it is
            // not doubled. Every endpoint path below is joined directly onto the result.
            if (!emilyServer.EndsWith(StringResolver(22842)))
            {
                emilyServer = string.Concat(emilyServer, StringResolver(22842));
            }

            // For example, 5000 and the default 0 are both replaced by Settings.EmilyTimeout,
            // while 10000 and 30000 are kept. The Settings value itself is not checked against the
            // minimum.
            if (emilyTimeout < 10000) // Minimum 10 seconds.
            {
                emilyTimeout = Settings.Instance.EmilyTimeout;
            }
            
            // Both fields are set only after the URL and timeout have been normalized, so
            // EmilyServer and EmilyTimeout never see the raw arguments.
            serverUrl = emilyServer;
            timeout = emilyTimeout;

            // Logs the final values, not the arguments, so the log shows any fallback to Settings.
            Logger.Info(StringResolver(36259), serverUrl, timeout);

            // Add the values into the dictionary
            endPointUrls = new Dictionary<COPEndPoint, string>();

            endPointUrls.Add(
                COPEndPoint.Login,
                string.Concat(serverUrl, StringResolver(36308))
            );

            endPointUrls.Add(
                COPEndPoint.Logout,
                string.Concat(serverUrl, StringResolver(36321))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterUser,
                string.Concat(serverUrl, StringResolver(36338))
            );

            endPointUrls.Add(
                COPEndPoint.ChangePassword,
                string.Concat(serverUrl, StringResolver(36351))
            );

            endPointUrls.Add(
                COPEndPoint.UserInfoGet,
                string.Concat(serverUrl, StringResolver(36364))
            );

            // UserInfoPut reuses the same suffix as ChangePassword, so both endpoints resolve to
            // the same URL.
            endPointUrls.Add(
                COPEndPoint.UserInfoPut,
                string.Concat(serverUrl, StringResolver(36351))
            );

            endPointUrls.Add(
                COPEndPoint.UserInfoDelete,
                string.Concat(serverUrl, StringResolver(36377))
            );

            endPointUrls.Add(
                COPEndPoint.SyncGet,
                string.Concat(serverUrl, StringResolver(36394))
            );

            endPointUrls.Add(
                COPEndPoint.ProductGet,
                string.Concat(serverUrl, StringResolver(36407))
            );

            endPointUrls.Add(
                COPEndPoint.DeviceInfoGet,
                string.Concat(serverUrl, StringResolver(36424))
            );

            endPointUrls.Add(
                COPEndPoint.DevicePluginGet,
                string.Concat(serverUrl, StringResolver(36445))
            );

            endPointUrls.Add(
                COPEndPoint.DevicePluginDelete,
                string.Concat(serverUrl, StringResolver(36470))
            );

            endPointUrls.Add(
                COPEndPoint.SettingPut,
                string.Concat(serverUrl, StringResolver(36499))
            );

            endPointUrls.Add(
                COPEndPoint.SettingGet,
                string.Concat(serverUrl, StringResolver(36516))
            );

            endPointUrls.Add(
                COPEndPoint.SettingDelete,
                string.Concat(serverUrl, StringResolver(36533))
            );

            endPointUrls.Add(
                COPEndPoint.SettingList,
                string.Concat(serverUrl, StringResolver(36554))
            );

            endPointUrls.Add(
                COPEndPoint.SearchPut,
                string.Concat(serverUrl, StringResolver(36579))
            );

            endPointUrls.Add(
                COPEndPoint.SearchGet,
                string.Concat(serverUrl, StringResolver(36596))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterWarrantyPut,
                string.Concat(serverUrl, StringResolver(36613))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterWarrantyGet,
                string.Concat(serverUrl, StringResolver(36630))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterWarrantyDelete,
                string.Concat(serverUrl, StringResolver(36647))
            );

            endPointUrls.Add(
                COPEndPoint.LicenseInfoGet,
                string.Concat(serverUrl, StringResolver(36668))
            );

            endPointUrls.Add(
                COPEndPoint.LicenseInfoPut,
                string.Concat(serverUrl, StringResolver(36685))
            );

            endPointUrls.Add(
                COPEndPoint.LicenseInfoPost,
                string.Concat(serverUrl, StringResolver(36702))
            );

            // Both branches below overwrite this empty starting value.
            var emilyServerEx = string.Empty;

            var serverBase = serverUrl;
            // Finds the first place the marker appears. Everything from that point to the end of
            // serverUrl is dropped to form the base for the phone-family and token endpoints.
            var suffixIndex = serverBase.IndexOf(StringResolver(36719));

            // For example, if the marker starts at index 20, the prefix keeps characters 0 to 19.
            // If the marker is absent, the whole serverUrl is used, and these endpoints hang off
            // the full URL.
            if (suffixIndex != -1)
            {
                emilyServerEx = serverBase.Substring(0, suffixIndex);
            }
            else
            {
                emilyServerEx = serverBase;
            }

            // LoginPh, LogoutPh, the three registration and verification endpoints, LoginAddPh,
            // LoginDeletePh and TokenGet are all built from the shortened prefix.
            endPointUrls.Add(
                COPEndPoint.LoginPh,
                string.Concat(emilyServerEx, StringResolver(36724))
            );

            endPointUrls.Add(
                COPEndPoint.LogoutPh,
                string.Concat(emilyServerEx, StringResolver(36741))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterUserPh,
                string.Concat(emilyServerEx, StringResolver(36762))
            );

            endPointUrls.Add(
                COPEndPoint.RegisterUserPhVerification,
                string.Concat(emilyServerEx, StringResolver(36779))
            );

            endPointUrls.Add(
                COPEndPoint.ResendVerificationPh,
                string.Concat(emilyServerEx, StringResolver(36816))
            );

            endPointUrls.Add(
                COPEndPoint.LoginAddPh,
                string.Concat(emilyServerEx, StringResolver(36849))
            );

            endPointUrls.Add(
                COPEndPoint.LoginDeletePh,
                string.Concat(emilyServerEx, StringResolver(36866))
            );

            endPointUrls.Add(
                COPEndPoint.TokenGet,
                string.Concat(emilyServerEx, StringResolver(36887))
            );

            // Taken from Settings whatever emilyServer was passed in. string.Concat treats a null
            // value as empty, so a missing setting would leave only the relative suffix.
            var manifest2Server = Settings.Instance.Manifest2Server;

            endPointUrls.Add(
               COPEndPoint.SyncGetWithHash,
               string.Concat(manifest2Server, StringResolver(36904))
            );

            endPointUrls.Add(
               COPEndPoint.ProductGetWithHash,
               string.Concat(manifest2Server, StringResolver(36945))
            );

            // LoginEx and LogoutEx reuse the Login and Logout suffixes on this separate base. They
            // follow the EmilyServerEx setting, not the argument to this method.
            var emilyServerExt = Settings.Instance.EmilyServerEx;

            endPointUrls.Add(
               COPEndPoint.LoginEx,
               string.Concat(emilyServerExt, StringResolver(36308))
            );

            endPointUrls.Add(
               COPEndPoint.LogoutEx,
               string.Concat(emilyServerExt, StringResolver(36321))
            );
        }

        /// <summary>
        /// Does no lazy setup, unlike EmilyServer and the indexer, so it returns 0 until something
        /// has called InitializeServer.
        /// </summary>
        public int EmilyTimeout
        {
            get
            {
                return timeout;
            }
        }

        /// <summary>
        /// Reading it may start lazy setup, and it returns only the host part of the server URL.
        /// </summary>
        public string EmilyServer
        {
            get
            {
                // Reading any endpoint through the indexer runs InitializeServer when the table is
                // null, which also fills serverUrl.
                if (string.IsNullOrEmpty(serverUrl))
                {
                    // Reading an end point initializes the server values
                    var loginUrl = this[COPEndPoint.Login];
                }

                return new Uri(serverUrl).Host;
            }
        }

        /// <summary>
        /// Returns the full URL for a COPEndPoint and builds the table from Settings on the first
        /// read.
        /// </summary>
        public string this[COPEndPoint copCommand]
        {
            get
            {
                // Lazy setup uses the Settings server and timeout, the same values
                // InitializeServer falls back to on its own.
                if (endPointUrls == null)
                {
                    InitializeServer(Settings.Instance.EmilyServer, Settings.Instance.EmilyTimeout);
                }

                // An endpoint with no entry returns string.Empty instead of throwing, so callers
                // must check for an empty URL.
                if (endPointUrls.ContainsKey(copCommand))
                {
                    return endPointUrls[copCommand];
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The root holds the platform node first, then a product section with the product name and
        /// an empty element. GetProductRequestWithHash sends the same body.
        /// </summary>
        public COPRequest GetProductRequest(string productName, Platform platform = null)
        {
            // Add the request for EmilyServer Update Product
            var COPRequest = new COPRequest(COPEndPoint.ProductGet, COPAction.POST);

            // A null platform means the current machine's.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(15900),
                                    new XElement(StringResolver(14446), productName),
                                    new XElement(StringResolver(15913), string.Empty)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Differs from GetProductRequest only in the endpoint, whose URL is built from
        /// Settings.Manifest2Server, and in passing endpointHash to the three-argument COPRequest
        /// constructor.
        /// </summary>
        public COPRequest GetProductRequestWithHash(string productName, string endpointHash, Platform platform = null)
        {
            // Add the request for EmilyServer Update Product
            var COPRequest = new COPRequest(COPEndPoint.ProductGetWithHash, COPAction.POST, endpointHash);

            // As in GetProductRequest, a null platform means the current machine's.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(15900),
                                    new XElement(StringResolver(14446), productName),
                                    new XElement(StringResolver(15913), string.Empty)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The ID and both passwords are always sent. Nickname and IxtelinID are appended after the
        /// region element only when non-empty, so an empty value leaves the element out instead of
        /// sending it blank.
        /// </summary>
        public COPRequest GetRegisterRequest(RegisterUserRequest request)
        {
            // Add the request for EmilyServer Register
            var COPRequest = new COPRequest(COPEndPoint.RegisterUser, COPAction.POST);

            // The localized region phrase is always sent in the credentials block, and the
            // optional elements below are appended after it.
            var COPRegionPhrase = CLocalization.Instance.COPRegionPhrase;

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), request.ID),
                                    new XElement(StringResolver(36078), request.Password1),
                                    new XElement(StringResolver(36091), request.Password2),
                                    new XElement(StringResolver(37216), COPRegionPhrase)
                                )
                            )
                        );

            if (!string.IsNullOrEmpty(request.Nickname))
            {
                // The root and its first credentials child were both built just above, so neither
                // Element lookup can return null. Add puts the new element last in that block.
                COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460)).Add(new XElement(StringResolver(37229), request.Nickname));
            }

            if (!string.IsNullOrEmpty(request.IxtelinID))
            {
                // The ID goes after Nickname when both are present, so the element order follows
                // the order of these checks.
                COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460)).Add(new XElement(StringResolver(37242), request.IxtelinID));
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Always sends both email and phone, even when one is empty, plus the password and the
        /// region phrase. TransferPhone picks one of two fixed values for its element. Nickname and
        /// Razerid are appended afterwards, each only when non-empty.
        /// </summary>
        public COPRequest GetRegisterRequestEx(RegisterUserRequestEx request)
        {
            // Add the request for EmilyServer Register
            var COPRequest = new COPRequest(COPEndPoint.RegisterUserPh, COPAction.POST);

            // The same localized phrase that GetRegisterRequest and GetResendVerificationRequest
            // send.
            var COPRegionPhrase = CLocalization.Instance.COPRegionPhrase;

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(13788), request.Email),
                                    new XElement(StringResolver(36008), request.Phone),
                                    new XElement(StringResolver(18558), request.Password),
                                    new XElement(StringResolver(37255), request.TransferPhone ? StringResolver(37293) :
                                                                                                StringResolver(37284)),
                                    new XElement(StringResolver(37216), COPRegionPhrase)
                                )
                            )
                        );

            // An empty Nickname leaves its element out instead of sending it blank.
            if (!string.IsNullOrEmpty(request.Nickname))
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460)).Add(new XElement(StringResolver(37229), request.Nickname));
            }

            // Razerid goes under the same tag that GetRegisterRequest uses for IxtelinID.
            if (!string.IsNullOrEmpty(request.Razerid))
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460)).Add(new XElement(StringResolver(37242), request.Razerid));
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Has the same body shape as GetAddLoginRequest. Only the endpoint, LoginDeletePh, and the
        /// fixed action value differ.
        /// </summary>
        public COPRequest GetRemoveLoginRequest(AddRemoveLoginRequest request)
        {
            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Add the request for Login removal
            var COPRequest = new COPRequest(COPEndPoint.LoginDeletePh, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), request.ServerID),
                                    new XElement(StringResolver(5302), request.ServerToken),
                                    new XElement(
                                        StringResolver(36042),
                                        new XElement(loginTag, request.LoginID),
                                        new XElement(StringResolver(36051), StringResolver(37302))
                                    )
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Posts to the plain Login endpoint without a login-type switch. The username goes under
        /// the tag other builders use for the server ID, and the password under the tag
        /// GetChangePasswordRequest uses for the old password.
        /// </summary>
        public COPRequest GetLoginRequest(LoginRequest request)
        {
            // Add the request for EmilyServer Login
            var COPRequest = new COPRequest(COPEndPoint.Login, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), request.Username),
                                    new XElement(StringResolver(36065), request.Password)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Sends the registration key, then the login ID under the tag for its type, then the
        /// region phrase, to ResendVerificationPh.
        /// </summary>
        public COPRequest GetResendVerificationRequest(ResendVerificationRequest request)
        {
            // Add the request for EmilyServer reset code
            var COPRequest = new COPRequest(COPEndPoint.ResendVerificationPh, COPAction.POST);

            var COPRegionPhrase = CLocalization.Instance.COPRegionPhrase;

            string loginTag = null;

            switch (request.Type)
            {
                case LoginTypes.Email:
                    loginTag = StringResolver(13788);
                    break;
                case LoginTypes.Phone:
                    loginTag = StringResolver(36008);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResolver(36017));
            }

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(2469), request.RegistrationKey),
                                    new XElement(loginTag, request.LoginID),
                                    new XElement(StringResolver(37216), COPRegionPhrase)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The root holds the credentials and a provider wrapper. One child element is added to the
        /// wrapper for each usable entry in providerInfo.
        /// </summary>
        public COPRequest GetSearchPutRequest(IxtelinUser user, List<ProviderInfo> providerInfo)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SearchPut, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            var currentProject = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                ),
                                new XElement(StringResolver(6508))
                            )
                        );

            // Add the provider info to the provider info wrap element
            XElement currentProviderInfoWrap = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(6508));

            // A null providerInfo list throws here. Null entries and providers without a tag are
            // skipped. For example, a Facebook entry, a null, a Skype entry and an unmapped
            // provider yield two child elements.
            foreach (var providerItem in providerInfo)
            {
                if (providerItem != null)
                {
                    // GetProviderTag returns string.Empty for any provider it does not map, which
                    // the next check relies on.
                    var providerTag = GetProviderTag(providerItem.Provider);

                    if ((providerTag != string.Empty))
                    {
                        XElement providerElement = new XElement(providerTag);

                        // The ID is sent as an attribute, under the same attribute name that
                        // GetSearchGetRequest uses.
                        providerElement.Add(new XAttribute(StringResolver(6525), providerItem.ProviderId));

                        currentProviderInfoWrap.Add(providerElement);
                    }
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Builds the same root shape as GetSearchPutRequest, but every ID in providerIds shares
        /// the single tag of the given provider.
        /// </summary>
        public COPRequest GetSearchGetRequest(IxtelinUser user, List<string> providerIds, Provider provider)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SearchGet, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            var currentProject = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                ),
                                new XElement(StringResolver(6508))
                            )
                        );

            // If the provider has no tag, the wrapper stays empty and the request is still
            // returned.
            var currentProvider = GetProviderTag(provider);

            if (currentProvider != string.Empty)
            {
                var providerWrap = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(6508));

                // Add the profiler id's to the provider wrap
                foreach (var providerId in providerIds)
                {
                    // For example, IDs "1" and "2" with Provider.Skype give two Skype-tagged
                    // elements, each carrying its own ID attribute.
                    providerWrap.Add(new XElement(currentProvider, new XAttribute(StringResolver(6525), providerId)));
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Maps exactly three providers to element tags. Every other value returns string.Empty,
        /// which both search builders treat as "do not send".
        /// </summary>
        public static string GetProviderTag(Provider provider)
        {
            switch (provider)
            {
                case Provider.Facebook:
                    return StringResolver(37311);

                case Provider.Skype:
                    return StringResolver(37316);

                case Provider.LoL:
                    return StringResolver(37325);

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Sends a setting section with name, path and an empty data element, plus a project
        /// section. GetDeleteSettingRequest builds the same body for a different endpoint.
        /// </summary>
        public COPRequest GetGetSettingRequest(IxtelinUser user, GetSettingRequest request)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SettingGet, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            // The running project's name goes into the project section under the same tag the
            // product builders use for productName.
            var currentProject = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), user.ServerID),
                        new XElement(StringResolver(5302), user.ServerToken)
                    ),
                    new XElement(StringResolver(8608),
                        new XElement(StringResolver(14446), request.Name),
                        new XElement(StringResolver(14437), request.Path),
                        new XElement(StringResolver(5337), string.Empty)
                    ),
                    new XElement(StringResolver(15900),
                        new XElement(StringResolver(14446), currentProject),
                        new XElement(StringResolver(15913), string.Empty)
                    )
                )
            );


            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Matches GetGetSettingRequest in shape but fills the data element and adds an encoding
        /// element after it.
        /// </summary>
        public COPRequest GetPutSettingRequest(IxtelinUser user, PutSettingRequest request)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SettingPut, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            var currentProjectString = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), user.ServerID),
                        new XElement(StringResolver(5302), user.ServerToken)
                    ),
                    new XElement(StringResolver(8608),
                        new XElement(StringResolver(14446), request.Name),
                        new XElement(StringResolver(14437), request.Path),
                        new XElement(StringResolver(5337), request.Data),
                        new XElement(StringResolver(14476), request.Encoding)

                    ),
                    new XElement(StringResolver(15900),
                        new XElement(StringResolver(14446), currentProjectString),
                        new XElement(StringResolver(15913), string.Empty)
                    )
                )
            );


            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The parameters arrive as path then name, but the body writes name first and path second,
        /// in the same order as the other setting requests.
        /// </summary>
        public COPRequest GetDeleteSettingRequest(IxtelinUser user, string path, string name)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SettingDelete, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            var currentProject = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), user.ServerID),
                        new XElement(StringResolver(5302), user.ServerToken)
                    ),
                    new XElement(StringResolver(8608),
                        new XElement(StringResolver(14446), name),
                        new XElement(StringResolver(14437), path),
                        new XElement(StringResolver(5337), string.Empty)
                    ),
                    new XElement(StringResolver(15900),
                        new XElement(StringResolver(14446), currentProject),
                        new XElement(StringResolver(15913), string.Empty)
                    )
                )
            );


            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The expressions go into the name and path slots in that order. The data element is left
        /// out entirely rather than sent empty.
        /// </summary>
        public COPRequest GetGetSettingListRequest(IxtelinUser user, string PathExpression, string NameExpression)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.SettingList, COPAction.POST);

            MainStorage mainStorage = Singleton<MainStorage>.Instance;

            var currentProject = mainStorage.Project.ToString();

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), user.ServerID),
                        new XElement(StringResolver(5302), user.ServerToken)
                    ),
                    new XElement(StringResolver(8608),
                        new XElement(StringResolver(14446), NameExpression),
                        new XElement(StringResolver(14437), PathExpression)
                    ),
                    new XElement(StringResolver(15900),
                        new XElement(StringResolver(14446), currentProject),
                        new XElement(StringResolver(15913), string.Empty)
                    )
                )
            );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Gets the standard COPRequest to sync the current device with EmilyServer.
        /// </summary>
        public COPRequest GetSyncRequest(RzDevice device, Platform platform = null)
        {
            // Add the request for EmilyServer LaunchPad
            var COPRequest = new COPRequest(COPEndPoint.SyncGet, COPAction.POST);

            #region krn/query/s_list/s

            // As in GetProductRequest, a null platform means the current machine's.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            // Starts the device list with one entry for the device's own PID and VID, followed by
            // an empty element.
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(5311),
                                    new XElement(StringResolver(5328),
                                        new XElement(StringResolver(12094), device.PID),
                                        new XElement(StringResolver(13866), device.VID),
                                        new XElement(StringResolver(12099))
                                    )
                                )
                            )
                        );

            // When a product group is set, a second entry is added whose product ID places the
            // group in the upper 16 bits above the PID. For example, PGID 3 and PID 16 give
            // (3<<16)+16 = 196624.
            if (device.PGID > 0)
            {
                uint productId = (device.PGID << 16) + device.PID;

                // The XPath must match an element in the document just built, or the Add call is
                // made on null.
                COPRequest.RequestData.XPathSelectElement(StringResolver(13613)).Add(
                    new XElement(StringResolver(5328),
                        new XElement(StringResolver(12094), productId),
                        new XElement(StringResolver(13866), device.VID),
                        new XElement(StringResolver(12099))
                    )
                );
            }
            #endregion

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Gets the standard COPRequest to sync the current device with EmilyServer.
        /// </summary>
        public COPRequest GetSyncRequest(IxtelinDevice device, Platform platform = null)
        {
            // Add the request for EmilyServer LaunchPad
            var COPRequest = new COPRequest(COPEndPoint.SyncGet, COPAction.POST);

            #region krn/query/s_list/s

            // Same fallback to the current machine's platform as the RzDevice overload.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            // The IxtelinDevice overloads read no PGID, so they never add the combined group entry.
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(5311),
                                    new XElement(StringResolver(5328),
                                        new XElement(StringResolver(12094), device.PID),
                                        new XElement(StringResolver(13866), device.VID),
                                        new XElement(StringResolver(12099))
                                    )
                                )
                            )
                        );

            #endregion

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Builds the same body as the RzDevice GetSyncRequest, including the group entry. The
        /// endpoint is SyncGetWithHash, whose URL comes from Settings.Manifest2Server, and
        /// endpointHash goes to the three-argument COPRequest constructor.
        /// </summary>
        public COPRequest GetSyncRequestWithHash(RzDevice device, string endpointHash, Platform platform = null)
        {
            // Add the request for EmilyServer LaunchPad
            var COPRequest = new COPRequest(COPEndPoint.SyncGetWithHash, COPAction.POST, endpointHash);

            #region krn/query/s_list/s

            // As in GetProductRequest, a null platform means the current machine's.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(5311),
                                    new XElement(StringResolver(5328),
                                        new XElement(StringResolver(12094), device.PID),
                                        new XElement(StringResolver(13866), device.VID),
                                        new XElement(StringResolver(12099))
                                    )
                                )
                            )
                        );

            // The same merge as in GetSyncRequest: the group goes in the upper 16 bits and the PID
            // in the lower, added as a second device entry.
            if (device.PGID > 0)
            {
                uint productId = (device.PGID << 16) + device.PID;

                COPRequest.RequestData.XPathSelectElement(StringResolver(13613)).Add(
                    new XElement(StringResolver(5328),
                        new XElement(StringResolver(12094), productId),
                        new XElement(StringResolver(13866), device.VID),
                        new XElement(StringResolver(12099))
                    )
                );
            }
            #endregion

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Gets the standard COPRequest to sync the current device with EmilyServer.
        /// </summary>
        public COPRequest GetSyncRequestWithHash(IxtelinDevice device, string endpointHash, Platform platform = null)
        {
            // Add the request for EmilyServer LaunchPad
            var COPRequest = new COPRequest(COPEndPoint.SyncGetWithHash, COPAction.POST, endpointHash);

            #region krn/query/s_list/s

            // As in GetProductRequest, a null platform means the current machine's.
            if (platform == null)
            {
                platform = Singleton<SystemInfo>.Instance.toPlatform();
            }

            // An IxtelinDevice has no PGID, so only the single device entry is sent, as in the
            // non-hash overload.
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                platform.toFullXmlNode(),
                                new XElement(StringResolver(5311),
                                    new XElement(StringResolver(5328),
                                        new XElement(StringResolver(12094), device.PID),
                                        new XElement(StringResolver(13866), device.VID),
                                        new XElement(StringResolver(12099))
                                    )
                                )
                            )
                        );

            #endregion

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The uuid goes under the tag used elsewhere for the server ID, and the access token under
        /// its own tag. There is no server token. The TokenGet URL is built from the shortened
        /// server prefix.
        /// </summary>
        public COPRequest GetTokenRequest(string uuid, string accessToken)
        {
            // Add the request for EmilyServer Token
            var COPRequest = new COPRequest(COPEndPoint.TokenGet, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), uuid),
                                    new XElement(StringResolver(37330), accessToken)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Sends only the credentials block to UserInfoGet.
        /// </summary>
        public COPRequest GetUserInfoRequest(IxtelinUser currentUser)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.UserInfoGet, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), currentUser.ServerID),
                                    new XElement(StringResolver(5302), currentUser.ServerToken)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Copies user fields from an existing XDocument into the credentials block, after the ID
        /// and token and without the names in ExcludedNames.
        /// </summary>
        public COPRequest PutUserInfoRequest(IxtelinUser currentUser, XDocument userInfoData)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.UserInfoPut, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),

                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), currentUser.ServerID),
                        new XElement(StringResolver(5302), currentUser.ServerToken)
                    )
                )
            );

            // userInfo
            XElement requestUserInfo = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460));

            // Descendants finds matching elements at any depth, not only under the root. The query
            // is lazy and runs in the foreach. The invariant culture keeps lowercasing the same
            // whatever the user's locale.
            var userInfoElements = from e in userInfoData.Descendants(StringResolver(2460)).Elements()
                                   where !(ExcludedNames.Contains(e.Name.LocalName.ToLower(CultureInfo.InvariantCulture)))
                                   select e;

            foreach (var childNode in userInfoElements)
            {
                // XContainer.Add clones an element that already has a parent, so userInfoData
                // keeps its own elements.
                requestUserInfo.Add(childNode);
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Builds the same body as the XDocument overload, but each key and value pair becomes an
        /// element named after the key.
        /// </summary>
        public COPRequest PutUserInfoRequest(IxtelinUser currentUser, NameValueCollection userInfoData)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.UserInfoPut, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),

                new XElement(StringResolver(2455),
                    new XElement(StringResolver(2460),
                        new XElement(StringResolver(5297), currentUser.ServerID),
                        new XElement(StringResolver(5302), currentUser.ServerToken)
                    )
                )
            );

            // userInfo
            XElement requestUserInfo = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460));

            // NameValueCollection allows a null key, and a null key would throw at the ToLower
            // call below.
            foreach (string key in userInfoData.AllKeys)
            {
                // Each key is also used as an element name, so it must be a valid XML name, or the
                // XElement constructor throws.
                if (!ExcludedNames.Contains(key.ToLower(CultureInfo.InvariantCulture)))
                {
                    // Get joins several values for one key with commas. Adding "1" and then "2"
                    // under key "x" sends "1,2".
                    var userInfoDataValue = userInfoData.Get(key);

                    // Add to requestUserInfo
                    requestUserInfo.Add(new XElement(key,
                                                     userInfoDataValue
                                       )
                    );
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// profileItem becomes an element name with empty content, so it must be a valid XML name.
        /// </summary>
        public COPRequest DeleteUserInfoRequest(IxtelinUser currentUser, string profileItem)
        {
            // Add the request
            var COPRequest = new COPRequest(COPEndPoint.UserInfoDelete, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), currentUser.ServerID),
                                    new XElement(StringResolver(5302), currentUser.ServerToken),
                                    new XElement(profileItem, string.Empty)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// The caller chooses the endpoint. The user info goes inside the credentials block, and
        /// the platform, device and item lists go under the root in that order. Unlike
        /// GetRegisterWarrantyGet, a missing block is left out entirely rather than sent as an
        /// empty container.
        /// </summary>
        public COPRequest GetRegisterWarrantyCommand(COPEndPoint endPoint, IxtelinUser user, WarrantyFileRequest fileRequest)
        {
            // Add the request for EmilyServer Warranty URL
            var COPRequest = new COPRequest(endPoint, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                )
                            )
                        );

            // A null UserInfo leaves the credentials block with only the ID and token.
            if (fileRequest.UserInfo != null)
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(2460)).Add(fileRequest.UserInfo);
            }

            // The next three blocks are added to the root, not to the credentials block, in the
            // order they are checked here.
            if (fileRequest.PlatformList != null)
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Add(fileRequest.PlatformList);
            }

            // Device info
            if (fileRequest.DeviceList != null)
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Add(fileRequest.DeviceList);
            }

            // Item entry
            if (fileRequest.ItemList != null)
            {
                COPRequest.RequestData.Element(StringResolver(2455)).Add(fileRequest.ItemList);
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// All three containers are created up front and are always sent, even when empty. Purchase
        /// dates go through ToUnixTime.
        /// </summary>
        public COPRequest GetRegisterWarrantyGet(IxtelinUser user, WarrantySystem platform, IEnumerable<WarrantyDevice> deviceList, IEnumerable<WarrantyItem> itemList)
        {
            // Add the request for EmilyServer Warranty Get
            var COPRequest = new COPRequest(COPEndPoint.RegisterWarrantyGet, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                ),
                                new XElement(StringResolver(37347)),
                                new XElement(StringResolver(5311)),
                                new XElement(StringResolver(37364))
                            )
                        );

            // system_info
            {
                // The system container always exists, so this lookup is never null. A null
                // platform leaves it empty but present.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37347));
                if (platform != null)
                {
                    current.Add(new XElement(StringResolver(37377),
                                        new XElement(StringResolver(37390), platform.OS),
                                        new XElement(StringResolver(37395), platform.OSVer),
                                        new XElement(StringResolver(37404), platform.Locale),
                                        new XElement(StringResolver(37413), platform.Architecture),
                                        new XElement(StringResolver(37422), platform.Manufacturer),
                                        new XElement(StringResolver(37427), platform.Model),
                                        new XElement(StringResolver(37436), platform.SKU),
                                        new XElement(StringResolver(37441), platform.SerialNumber)
                                )
                    );

                }
            }

            // s_list/s/*
            {
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(5311));

                // deviceList must not be null. An empty sequence leaves the container empty.
                foreach (var device in deviceList)
                {
                    current.Add(
                        new XElement(StringResolver(5328),
                            new XElement(StringResolver(12094), device.PID),
                            new XElement(StringResolver(13866), device.VID),
                            new XElement(StringResolver(13871), device.SerialNumber)
                        )
                    );
                }
            }

            // item_list
            {
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37364));

                // itemList must not be null. A default PurchaseDate is sent as 0 by ToUnixTime.
                foreach (var item in itemList)
                {
                    current.Add(
                        new XElement(StringResolver(37446),
                            new XElement(StringResolver(13948), item.ProductCode),
                            new XElement(StringResolver(13871), item.SerialNumber),
                            new XElement(StringResolver(13914), item.PurchaseLocation),
                            new XElement(StringResolver(13876), item.PurchaseCountry),
                            new XElement(StringResolver(13897), ToUnixTime(item.PurchaseDate))   /* unix timestamp */
                        )
                    );
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Posts to the same RegisterWarrantyGet endpoint as the longer overload, but sends only
        /// credentials, with no system, device or item containers.
        /// </summary>
        public COPRequest GetRegisterWarrantyGet(IxtelinUser user)
        {
            // Add the request for EmilyServer Warranty Get
            var COPRequest = new COPRequest(COPEndPoint.RegisterWarrantyGet, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                )
                            )
                        );

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Builds exactly the same body as the full GetRegisterWarrantyGet. Only the endpoint
        /// differs.
        /// </summary>
        public COPRequest GetRegisterWarrantyDelete(IxtelinUser user, WarrantySystem platform, IEnumerable<WarrantyDevice> deviceList, IEnumerable<WarrantyItem> itemList)
        {
            // Add the request for EmilyServer Warranty Delete
            var COPRequest = new COPRequest(COPEndPoint.RegisterWarrantyDelete, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                ),
                                new XElement(StringResolver(37347)),
                                new XElement(StringResolver(5311)),
                                new XElement(StringResolver(37364))
                            )
                        );

            // system_info
            {
                // As in the get variant, a null platform leaves an empty system container.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37347));
                if (platform != null)
                {
                    current.Add(new XElement(StringResolver(37377),
                                        new XElement(StringResolver(37390), platform.OS),
                                        new XElement(StringResolver(37395), platform.OSVer),
                                        new XElement(StringResolver(37404), platform.Locale),
                                        new XElement(StringResolver(37413), platform.Architecture),
                                        new XElement(StringResolver(37422), platform.Manufacturer),
                                        new XElement(StringResolver(37427), platform.Model),
                                        new XElement(StringResolver(37436), platform.SKU),
                                        new XElement(StringResolver(37441), platform.SerialNumber)
                                )
                    );

                }
            }

            // s_list/s/*
            {
                // Devices carry only PID, VID and serial number here, with no purchase fields.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(5311));

                foreach (var device in deviceList)
                {
                    current.Add(
                        new XElement(StringResolver(5328),
                            new XElement(StringResolver(12094), device.PID),
                            new XElement(StringResolver(13866), device.VID),
                            new XElement(StringResolver(13871), device.SerialNumber)
                        )
                    );
                }
            }

            // item_list
            {
                // Each item carries the same five fields as in the get variant.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37364));

                foreach (var item in itemList)
                {
                    current.Add(
                        new XElement(StringResolver(37446),
                            new XElement(StringResolver(13948), item.ProductCode),
                            new XElement(StringResolver(13871), item.SerialNumber),
                            new XElement(StringResolver(13914), item.PurchaseLocation),
                            new XElement(StringResolver(13876), item.PurchaseCountry),
                            new XElement(StringResolver(13897), ToUnixTime(item.PurchaseDate))   /* unix timestamp */
                        )
                    );
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Adds ui.COPElement() inside the credentials block. It also gives the platform and each
        /// device the purchase location, country, date and warranty code, and gives each item a
        /// warranty code.
        /// </summary>
        public COPRequest GetRegisterWarrantyPut(IxtelinUser user, userInfo ui, WarrantySystem platform, IEnumerable<WarrantyDevice> deviceList, IEnumerable<WarrantyItem> itemList)
        {
            // Add the request for EmilyServer Warranty Put
            var COPRequest = new COPRequest(COPEndPoint.RegisterWarrantyPut, COPAction.POST);

            // Append the request body
            COPRequest.RequestData = new XDocument(
                            new XDeclaration(StringResolver(5278), StringResolver(5283), StringResolver(5292)),
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken),
                                    ui.COPElement()
                                ),
                                new XElement(StringResolver(37347)),
                                new XElement(StringResolver(5311)),
                                new XElement(StringResolver(37364))
                            )
                        );

            // system_info

            {
                // A null platform still leaves an empty system container, as in the get and delete
                // variants.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37347));
                if (platform != null)
                {
                    current.Add(new XElement(StringResolver(37377),
                                        new XElement(StringResolver(37390), platform.OS),
                                        new XElement(StringResolver(37395), platform.OSVer),
                                        new XElement(StringResolver(37404), platform.Locale),
                                        new XElement(StringResolver(37413), platform.Architecture),
                                        new XElement(StringResolver(37422), platform.Manufacturer),
                                        new XElement(StringResolver(37427), platform.Model),
                                        new XElement(StringResolver(37436), platform.SKU),
                                        new XElement(StringResolver(37441), platform.SerialNumber),
                                        new XElement(StringResolver(13914), platform.PurchaseLocation),
                                        new XElement(StringResolver(13876), platform.PurchaseCountry),
                                        new XElement(StringResolver(13897), ToUnixTime(platform.PurchaseDate)),
                                        new XElement(StringResolver(13961), platform.WarrantyCode)
                                )
                    );
                }
            }

            // s_list/s/*

            {
                // Each device date goes through ToUnixTime, so an unset date is sent as 0.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(5311));

                foreach (var device in deviceList)
                {
                    current.Add(
                        new XElement(StringResolver(5328),
                            new XElement(StringResolver(12094), device.PID),
                            new XElement(StringResolver(13866), device.VID),
                            new XElement(StringResolver(13871), device.SerialNumber),
                            new XElement(StringResolver(13914), device.PurchaseLocation),
                            new XElement(StringResolver(13876), device.PurchaseCountry),
                            new XElement(StringResolver(13897), ToUnixTime(device.PurchaseDate)),
                            new XElement(StringResolver(13961), device.WarrantyCode)
                        )
                    );
                }
            }

            // item_list

            {
                // Items carry the same fields as in the get variant plus the warranty code.
                var current = COPRequest.RequestData.Element(StringResolver(2455)).Element(StringResolver(37364));

                foreach (var item in itemList)
                {
                    current.Add(
                        new XElement(StringResolver(37446),
                            new XElement(StringResolver(13948), item.ProductCode),
                            new XElement(StringResolver(13871), item.SerialNumber),
                            new XElement(StringResolver(13914), item.PurchaseLocation),
                            new XElement(StringResolver(13876), item.PurchaseCountry),
                            new XElement(StringResolver(13897), ToUnixTime(item.PurchaseDate)),       /* unix timestamp */
                            new XElement(StringResolver(13961), item.WarrantyCode)
                        )
                    );
                }
            }

            // Return the request
            return COPRequest;
        }

        /// <summary>
        /// Converts a DateTime to whole seconds since the epoch, treating e as a local time. Used
        /// for every purchase date in the warranty requests.
        /// </summary>
        private int ToUnixTime(System.DateTime e)
        {
            // An unset date becomes 0 instead of a large negative count of seconds.
            if (e.Equals(default(System.DateTime)))
            {
                return 0;
            }

            // Built with DateTimeKind.Unspecified.
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);

            // ToLocalTime treats an Unspecified value as UTC, so this gives the epoch on the local
            // clock. The subtraction ignores Kind, so e is read as local time. For example, at
            // UTC+2 the local epoch is 02:00, and a local time of 02:00 one day later gives 86400.
            var localEpoch = epoch.ToLocalTime();
            var TotalSeconds = (e - localEpoch).TotalSeconds;

            // Convert.ToInt32 rounds to the nearest whole second, with ties going to even. It
            // throws OverflowException for counts beyond the Int32 range, so very late dates
            // cannot be sent.
            return Convert.ToInt32(TotalSeconds);
        }
    }
}
