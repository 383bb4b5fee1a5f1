// STAND-IN for the vendor's cloud, not the vendor's service. It answers what 007 (Ixtelin.Storage)
// sends, computed from each request:
// - the COP XML requests on COPManager's endpoint addresses ("s22842" + the endpoint's token);
//   element names and paths are the placeholder tokens of stubs/SmartAssembly ("s" + number);
// - the OAuth token calls (oauth/token), the terms-of-service documents and consent calls
//   (consent/tos, consent/checkconsent, consent/revokeconsent), the newsletter consent
//   (newsletter/consent) and the big-data upload (bigdata/uploadurl, then a PUT);
// - the update manifests and files of a catalogue folder: catalogue/products/<product>/*.xml and
//   catalogue/devices/<pid>/*.xml are `module_list` manifests, catalogue/files/* the files they
//   name; a download_url that is not an absolute URL is served as catalogue/files/<download_url>.
// Sign-in is a plain stand-in: accounts come from its data file (accounts.xml) or are registered
// through it; sessions and tokens are made per login, and everything it learns stays in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Ixtelin.Stubs
{
    public sealed class CloudServer : IDisposable
    {
        // The error codes of COP answers.
        public const string WrongLogin = "1101", NotLoggedIn = "1102", NeedTos = "1200", InvalidData = "1300", ServerError = "3801";
        private const int TokenLifetimeSeconds = 3600;

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Account> accounts = new List<Account>();
        private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        private readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> refreshTokens = new Dictionary<string, Grant>();
        private readonly HashSet<string> consentTokens = new HashSet<string>();
        private readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        private readonly Dictionary<string, string> tosSections;
        private readonly string tosScope;
        private readonly string catalogue;

        /// <summary>
        /// Starts nothing yet; <paramref name="catalogueFolder"/> may be null (no updates).
        /// </summary>
        public CloudServer(int port, string dataFile, string catalogueFolder)
        {
            XElement data = XElement.Load(dataFile);
            XElement tos = data.Element("tos");
            tosScope = (string)tos.Attribute("scope");
            tosSections = tos.Elements("section").ToDictionary(s => (string)s.Attribute("name"), s => s.Value.Trim());
            foreach (XElement a in data.Elements("account"))
            {
                accounts.Add(new Account
                {
                    Email = (string)a.Attribute("email"), Phone = (string)a.Attribute("phone"), Password = (string)a.Attribute("password"),
                    Nickname = (string)a.Attribute("nickname"), Endpoint = (string)a.Attribute("endpoint"),
                    Consented = (bool?)a.Attribute("consented") ?? true, Newsletter = (bool?)a.Attribute("newsletter") ?? false
                });
            }
            catalogue = catalogueFolder == null ? null : Path.GetFullPath(catalogueFolder);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// The messages it would have sent: the verification code of each registration, by the
        /// email address or phone number it went to.
        /// </summary>
        public Dictionary<string, string> Outbox { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Raised when an uploaded file has arrived, before it is answered: account email, file name.
        /// </summary>
        public event Action<string, string> Uploaded;

        /// <summary>
        /// The bytes an account uploaded under the name, or null.
        /// </summary>
        public byte[] UploadedFile(string email, string fileName)
        {
            byte[] data;
            Account account = accounts.FirstOrDefault(a => a.Is(email));
            return account != null && account.Files.TryGetValue(fileName, out data) ? data : null;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "CloudServer" }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    Serve(context);
                }
                catch (HttpError ex)
                {
                    Send(context, ex.Status, new JObject { ["error"] = ex.Error, ["error_description"] = ex.Message });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { Send(context, 500, new JObject { ["error"] = "server_error", ["error_description"] = ex.Message }); } catch (Exception) { }
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/'));
            switch (path)
            {
                case "oauth/token":
                    Send(context, 200, Token(Form(ReadText(request))));
                    return;
                case "consent/tos":
                    if (request.QueryString["scope"] != tosScope)
                        throw new HttpError(404, "invalid_scope", "No terms of service for scope " + request.QueryString["scope"]);
                    string extension = request.QueryString["format"] == "rtf" ? ".rtf" : ".html";
                    string consentToken = NewToken();
                    consentTokens.Add(consentToken);
                    Send(context, 200, new JObject
                    {
                        ["sections"] = new JArray(tosSections.Select(s => new JObject { ["read"] = ReadToken(s.Key), ["url"] = BaseUrl + "consent/doc/" + s.Key + extension })),
                        ["consent_token"] = consentToken
                    });
                    return;
                case "consent/checkconsent":
                    Account reader = Bearer(request);
                    Send(context, 200, new JObject { ["has_consent"] = reader.Consented, ["consent_url"] = BaseUrl + "consent/tos?scope=" + tosScope, ["scope"] = tosScope });
                    return;
                case "consent/revokeconsent":
                    Account revoking = accounts.FirstOrDefault(a => a.Id == request.Headers["Ixtelin-Consent-AccountId"]);
                    if (revoking == null)
                        throw new HttpError(404, "invalid_request", "Unknown account");
                    revoking.Consented = false;
                    Send(context, 200, new JObject { ["has_consent"] = false });
                    return;
                case "newsletter/consent":
                    Send(context, 200, new JObject { ["has_consent"] = Bearer(request).Newsletter, ["consent_url"] = BaseUrl + "newsletter/consent", ["error"] = null, ["error_type"] = null });
                    return;
                case "bigdata/uploadurl":
                    Account owner = Bearer(request);
                    JObject file = JObject.Parse(ReadText(request));
                    if (string.IsNullOrEmpty((string)file["file_name"]) || (long?)file["size"] == null)
                        throw new HttpError(400, "invalid_request", "file_name and size are needed");
                    string id = NewToken();
                    uploads[id] = new Upload { Account = owner, Name = (string)file["file_name"], Size = (long)file["size"] };
                    Send(context, 200, new JObject { ["upload_url"] = BaseUrl + "bigdata/upload/" + id });
                    return;
            }
            if (path.StartsWith("consent/doc/"))
                SendTosDocument(context, path.Substring("consent/doc/".Length));
            else if (path.StartsWith("bigdata/upload/") && request.HttpMethod == "PUT")
                ReceiveUpload(context, path.Substring("bigdata/upload/".Length));
            else if (path.StartsWith("catalogue/"))
                SendCatalogueFile(context, path.Substring("catalogue/".Length));
            else
                Cop(context, path);
        }

        /// <summary>
        /// OAuth: a session token (cop_token) or a refresh token buys an access token and a new
        /// refresh token while the session lasts and the account has accepted the terms.
        /// </summary>
        private JObject Token(Dictionary<string, string> form)
        {
            string clientId = Get(form, "client_id"), grantType = Get(form, "grant_type");
            if (string.IsNullOrEmpty(clientId))
                throw new HttpError(400, "unauthorized_client", "No client id");
            Grant old = null;
            string session = grantType == "cop_token" ? Get(form, "token")
                : grantType == "refresh_token" && refreshTokens.TryGetValue(Get(form, "refresh_token") ?? string.Empty, out old) ? old.Session : null;
            Account account;
            if (session == null || !sessions.TryGetValue(session, out account))
                throw new HttpError(400, "invalid_grant", "The " + grantType + " grant is not valid");
            if (!account.Consented)
                throw new HttpError(400, "consent_required", "The terms of service " + tosScope + " must be accepted");
            if (old != null)
                refreshTokens.Remove(Get(form, "refresh_token"));
            Grant grant = new Grant { Account = account, Session = session, ClientId = clientId, Expires = DateTime.Now.AddSeconds(TokenLifetimeSeconds) };
            string accessToken = NewToken(), refreshToken = NewToken();
            accessTokens[accessToken] = grant;
            refreshTokens[refreshToken] = grant;
            return new JObject { ["access_token"] = accessToken, ["refresh_token"] = refreshToken, ["expires_in"] = TokenLifetimeSeconds, ["token_type"] = "Bearer" };
        }

        private Grant ValidGrant(string accessToken)
        {
            Grant grant;
            return accessTokens.TryGetValue(accessToken ?? string.Empty, out grant) && grant.Expires > DateTime.Now && sessions.ContainsKey(grant.Session) ? grant : null;
        }

        private Account Bearer(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            Grant grant = header.StartsWith("Bearer ") ? ValidGrant(header.Substring(7)) : null;
            if (grant == null)
                throw new HttpError(401, "invalid_token", "Not logged in");
            return grant.Account;
        }

        private void SendTosDocument(HttpListenerContext context, string file)
        {
            string name = Path.GetFileNameWithoutExtension(file), text;
            if (!tosSections.TryGetValue(name, out text))
                throw new HttpError(404, "not_found", file);
            if (Path.GetExtension(file) == ".rtf")
                Send(context, 200, "application/rtf", Encoding.UTF8.GetBytes("{\\rtf1\\ansi {\\b " + name + "}\\par " + text + "}"));
            else
                Send(context, 200, "text/html", Encoding.UTF8.GetBytes("<html><body><h1>" + WebUtility.HtmlEncode(name) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>"));
        }

        private void ReceiveUpload(HttpListenerContext context, string id)
        {
            Upload upload;
            if (!uploads.TryGetValue(id, out upload))
                throw new HttpError(404, "not_found", "No such upload address");
            MemoryStream data = new MemoryStream();
            context.Request.InputStream.CopyTo(data);
            if (data.Length != upload.Size)
                throw new HttpError(400, "invalid_request", "Expected " + upload.Size + " bytes, got " + data.Length);
            uploads.Remove(id);
            upload.Account.Files[upload.Name] = data.ToArray();
            Uploaded?.Invoke(upload.Account.Email, upload.Name);
            Send(context, 200, "text/plain", new byte[0]);
        }

        private void SendCatalogueFile(HttpListenerContext context, string relative)
        {
            string file = catalogue == null ? null : Path.GetFullPath(Path.Combine(catalogue, relative));
            if (file == null || !file.StartsWith(catalogue + Path.DirectorySeparatorChar) || !File.Exists(file))
                throw new HttpError(404, "not_found", relative);
            if (!relative.StartsWith("files/") && file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                XDocument manifest = XDocument.Load(file);
                foreach (XElement url in manifest.Descendants("download_url").Where(u => !Uri.IsWellFormedUriString(u.Value, UriKind.Absolute)))
                    url.Value = BaseUrl + "catalogue/files/" + Uri.EscapeDataString(url.Value);
                Send(context, 200, "text/xml", Encoding.UTF8.GetBytes(manifest.ToString()));
            }
            else
            {
                Send(context, 200, "application/octet-stream", File.ReadAllBytes(file));
            }
        }

        /// <summary>
        /// The manifest addresses of a catalogue folder, as a DownloadURLs list.
        /// </summary>
        private XElement ManifestUrls(string kind, string name)
        {
            string folder = catalogue == null || string.IsNullOrEmpty(name) ? null : Path.Combine(catalogue, kind, name);
            IEnumerable<string> files = folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").OrderBy(f => f) : Enumerable.Empty<string>();
            return new XElement("DownloadURLs", files.Select(f => new XElement("DownloadURL",
                new XElement("URL", BaseUrl + "catalogue/" + kind + "/" + Uri.EscapeDataString(name) + "/" + Uri.EscapeDataString(Path.GetFileName(f))))));
        }

        // ---- COP XML requests ----

        /// <summary>
        /// Answers &lt;response&gt;&lt;status&gt;..&lt;/status&gt;payload&lt;/response&gt;; a failure carries
        /// errno 1 and its error code, and a login that must accept the terms names their scope.
        /// </summary>
        private void Cop(HttpListenerContext context, string path)
        {
            XElement answer = new XElement("response");
            try
            {
                if (path.StartsWith("s22842"))
                    path = path.Substring("s22842".Length);
                XElement root = XElement.Parse(ReadText(context.Request));
                object payload = CopAnswer(path.Length > 6 ? path.Substring(0, 6) : path, root);
                answer.Add(Status(0, "OK", null), payload);
            }
            catch (CopError ex)
            {
                answer.Add(Status(1, ex.Message, ex.Code));
                if (ex.Code == NeedTos)
                    answer.Add(new XElement("find_location", new XElement("errors", new XElement("error_message", tosScope))));
            }
            catch (XmlException ex)
            {
                answer.Add(Status(1, ex.Message, ServerError));
            }
            Send(context, 200, "text/xml", Encoding.UTF8.GetBytes(answer.ToString()));
        }

        private object CopAnswer(string endpoint, XElement root)
        {
            XElement credentials = root.Element("s2460");
            Account account;
            switch (endpoint)
            {
                case "s36308": // Login, LoginEx
                case "s36724": // LoginPh
                    return Login(root, credentials);
                case "s36321": // Logout, LogoutEx
                case "s36741": // LogoutPh
                    Session(credentials);
                    sessions.Remove(Value(credentials, 5302));
                    return null;
                case "s36338": // RegisterUser: an account that can log in at once
                    string password = Value(credentials, 36078);
                    return Register(Value(credentials, 5297), null, password, password == Value(credentials, 36091), Value(credentials, 37229), true);
                case "s36762": // RegisterUserPh: an account that logs in once its code is verified
                    return Register(Value(credentials, 13788), Value(credentials, 36008), Value(credentials, 18558), true, Value(credentials, 37229), false);
                case "s36779": // RegisterUserPhVerification
                    string login = Value(credentials, 13788) ?? Value(credentials, 36008);
                    account = accounts.FirstOrDefault(a => !a.Verified && a.Is(login));
                    if (account == null || account.VerificationCode != Value(credentials, 36216))
                        throw new CopError(InvalidData, "Wrong verification code for " + login);
                    account.Verified = true;
                    return new XElement("user", new XElement("id", account.Id));
                case "s36351": // ChangePassword and UserInfoPut share the address; the old password tells them apart
                    account = Session(credentials);
                    if (credentials.Element("s36065") != null)
                    {
                        if (Value(credentials, 36065) != account.Password)
                            throw new CopError(WrongLogin, "Wrong password");
                        if (string.IsNullOrEmpty(Value(credentials, 36078)) || Value(credentials, 36078) != Value(credentials, 36091))
                            throw new CopError(InvalidData, "The new passwords differ");
                        account.Password = Value(credentials, 36078);
                        return null;
                    }
                    foreach (XElement item in UserItems(credentials))
                        account.UserInfo[item.Name.LocalName] = item;
                    return UserInfo(account);
                case "s36364": // UserInfoGet
                    return UserInfo(Session(credentials));
                case "s36377": // UserInfoDelete
                    account = Session(credentials);
                    foreach (XElement item in UserItems(credentials))
                    {
                        if (!account.UserInfo.Remove(item.Name.LocalName))
                            throw new CopError(InvalidData, "No user info " + item.Name.LocalName);
                    }
                    return UserInfo(account);
                case "s36499": // SettingPut
                case "s36516": // SettingGet
                case "s36533": // SettingDelete
                case "s36554": // SettingList
                    return Setting(endpoint, Session(credentials), root);
                case "s36579": // SearchPut: the account's ids on social networks
                    account = Session(credentials);
                    foreach (XElement id in root.Element("s6508").Elements())
                        account.SearchIds.Add(id.Name.LocalName + " " + (string)id.Attribute("s6525"));
                    return null;
                case "s36596": // SearchGet: the accounts that registered each id
                    Session(credentials);
                    XElement found = new XElement(root.Element("s6508"));
                    foreach (XElement id in found.Elements())
                    {
                        id.Add(accounts.Where(a => a.SearchIds.Contains(id.Name.LocalName + " " + (string)id.Attribute("s6525")))
                            .Select(a => new XElement("user", new XElement("id", a.Id), new XElement("nickname", a.Nickname))));
                    }
                    return found;
                case "s36445": // DevicePluginGet
                case "s36470": // DevicePluginDelete
                    account = Session(credentials);
                    foreach (XElement device in Devices(root))
                    {
                        if (endpoint == "s36445")
                            account.Devices[DeviceKey(device)] = device;
                        else
                            account.Devices.Remove(DeviceKey(device));
                    }
                    return new XElement("s5311", account.Devices.Values);
                case "s36424": // DeviceInfoGet: whether each device is plugged in and has a warranty record
                    account = Session(credentials);
                    return new XElement("s5311", Devices(root).Select(d => new XElement(d.Name, d.Elements(),
                        new XElement("plugged_in", account.Devices.ContainsKey(DeviceKey(d))),
                        new XElement("warranty_registered", account.Warranty.ContainsKey(Value(d, 13871) ?? string.Empty)))));
                case "s36613": // RegisterWarrantyPut
                case "s36630": // RegisterWarrantyGet
                case "s36647": // RegisterWarrantyDelete
                    return Warranty(endpoint, Session(credentials), root);
                case "s36887": // TokenGet: what an access token of the user is
                    Grant grant = ValidGrant(Value(credentials, 37330));
                    if (grant == null || grant.Account.Id != Value(credentials, 5297))
                        throw new CopError(NotLoggedIn, "The access token is not valid");
                    return new XElement("token_info", new XElement("access_token", Value(credentials, 37330)), new XElement("uuid", grant.Account.Id),
                        new XElement("client_id", grant.ClientId), new XElement("expires_in", (int)(grant.Expires - DateTime.Now).TotalSeconds));
                case "s36394": // SyncGet
                case "s36904": // SyncGetWithHash
                    return new XElement("ProductList", Devices(root).Select(d => Value(d, 12094)).Distinct()
                        .Select(pid => new XElement("Product", new XElement("WPID", pid), ManifestUrls("devices", pid))));
                case "s36407": // ProductGet
                case "s36945": // ProductGetWithHash
                    return ManifestUrls("products", Value(root.Element("s15900"), 14446));
                default:
                    throw new CopError(ServerError, "Unknown request " + endpoint);
            }
        }

        private XElement Login(XElement root, XElement credentials)
        {
            string login = Value(credentials, 13788) ?? Value(credentials, 36008) ?? Value(credentials, 5297);
            string password = Value(credentials, 18558) ?? Value(credentials, 36065);
            Account account = accounts.FirstOrDefault(a => a.Verified && a.Is(login));
            if (account == null || account.Password != password)
                throw new CopError(WrongLogin, "Wrong login or password");
            if (!account.Consented)
            {
                // The consent block carries the read tokens of every section, joined by s6382, and
                // a consent token handed out with the documents.
                XElement consent = root.Element("s36173");
                string read = Value(consent, 36178);
                if (read == null || !consentTokens.Remove(Value(consent, 36195) ?? string.Empty)
                    || !new HashSet<string>(read.Split(new[] { "s6382" }, StringSplitOptions.None)).SetEquals(tosSections.Keys.Select(ReadToken)))
                    throw new CopError(NeedTos, "The terms of service must be accepted first");
                account.Consented = true;
            }
            string session = NewToken();
            sessions[session] = account;
            return new XElement("user", new XElement("id", account.Id), new XElement("token", session), new XElement("nickname", account.Nickname),
                account.Endpoint == null ? null : new[] { new XElement("endpoint_name", account.Endpoint), new XElement("endpoint_hash", Hash(account.Id + account.Endpoint)) });
        }

        private Account Session(XElement credentials)
        {
            Account account;
            if (!sessions.TryGetValue(Value(credentials, 5302) ?? string.Empty, out account) || account.Id != Value(credentials, 5297))
                throw new CopError(NotLoggedIn, "Not logged in");
            return account;
        }

        private XElement Register(string email, string phone, string password, bool passwordsMatch, string nickname, bool verified)
        {
            string login = string.IsNullOrEmpty(email) ? phone : email;
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password) || !passwordsMatch)
                throw new CopError(InvalidData, "A login and matching passwords are needed");
            if (accounts.Any(a => a.Is(email) || a.Is(phone)))
                throw new CopError(InvalidData, login + " is registered already");
            Account account = new Account { Email = email, Phone = phone, Password = password, Nickname = nickname ?? login, Verified = verified };
            accounts.Add(account);
            if (!verified)
            {
                account.VerificationCode = new Random().Next(100000, 1000000).ToString();
                Outbox[login] = account.VerificationCode;
                Console.WriteLine("Verification code for {0}: {1}", login, account.VerificationCode);
            }
            return new XElement("user", new XElement("id", account.Id));
        }

        private static IEnumerable<XElement> UserItems(XElement credentials)
        {
            return credentials.Elements().Where(e => e.Name != "s5297" && e.Name != "s5302").ToList();
        }

        private static XElement UserInfo(Account account)
        {
            return new XElement("s2460", new XElement("s5297", account.Id), new XElement("s13788", account.Email), new XElement("s36008", account.Phone),
                new XElement("s37229", account.Nickname), account.UserInfo.Values);
        }

        /// <summary>
        /// Settings by project, path and name; a list takes name and path patterns with * and ?.
        /// </summary>
        private object Setting(string endpoint, Account account, XElement root)
        {
            XElement setting = root.Element("s8608");
            string project = Value(root.Element("s15900"), 14446), path = Value(setting, 14437), name = Value(setting, 14446);
            string key = project + "|" + path + "|" + name;
            XElement stored;
            switch (endpoint)
            {
                case "s36499":
                    stored = new XElement(setting.Name, setting.Elements(), new XElement("update_time", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds));
                    account.Settings[key] = stored;
                    return stored;
                case "s36516":
                    if (!account.Settings.TryGetValue(key, out stored))
                        throw new CopError(InvalidData, "No setting " + path + "/" + name);
                    return stored;
                case "s36533":
                    if (!account.Settings.Remove(key))
                        throw new CopError(InvalidData, "No setting " + path + "/" + name);
                    return null;
                default:
                    Regex pattern = new Regex("^" + Regex.Escape(project) + @"\|" + Wildcard(path) + @"\|" + Wildcard(name) + "$");
                    return account.Settings.Where(s => pattern.IsMatch(s.Key)).Select(s => s.Value).ToList();
            }
        }

        private static string Wildcard(string pattern)
        {
            return string.IsNullOrEmpty(pattern) ? "[^|]*" : Regex.Escape(pattern).Replace(@"\*", "[^|]*").Replace(@"\?", "[^|]");
        }

        private static IEnumerable<XElement> Devices(XElement root)
        {
            return root.Elements("s5311").Elements("s5328");
        }

        private static string DeviceKey(XElement device)
        {
            return Value(device, 12094) + "/" + Value(device, 13866) + "/" + Value(device, 13871);
        }

        /// <summary>
        /// Warranty records are the system, device and item entries, kept by serial number. Put
        /// stores them, delete removes them, get returns the asked ones (all when none is asked);
        /// each answers the records in the request's three lists.
        /// </summary>
        private XElement Warranty(string endpoint, Account account, XElement root)
        {
            List<XElement> entries = root.Elements("s37347").Elements("s37377").Concat(Devices(root)).Concat(root.Elements("s37364").Elements("s37446")).ToList();
            foreach (XElement entry in entries)
            {
                if (endpoint == "s36613")
                    account.Warranty[Serial(entry)] = entry;
                else if (endpoint == "s36647" && !account.Warranty.Remove(Serial(entry)))
                    throw new CopError(InvalidData, "No warranty record for " + Serial(entry));
            }
            List<XElement> records = endpoint == "s36630" && entries.Count > 0
                ? entries.Where(e => account.Warranty.ContainsKey(Serial(e))).Select(e => account.Warranty[Serial(e)]).ToList()
                : account.Warranty.Values.ToList();
            return new XElement("warranty",
                new XElement("s37347", records.Where(r => r.Name == "s37377")),
                new XElement("s5311", records.Where(r => r.Name == "s5328")),
                new XElement("s37364", records.Where(r => r.Name == "s37446")));
        }

        private static string Serial(XElement entry)
        {
            return Value(entry, entry.Name == "s37377" ? 37441 : 13871) ?? string.Empty;
        }

        // ---- helpers ----

        private static XElement Status(int errno, string message, string code)
        {
            return new XElement("status", new XElement("errno", errno), new XElement("message", message),
                new XElement("errors", code == null ? null : new XElement("error", code)));
        }

        private static string Value(XElement parent, int token)
        {
            return parent == null ? null : (string)parent.Element("s" + token);
        }

        private string ReadToken(string section)
        {
            return Hash(tosScope + "/" + section + "/" + tosSections[section]);
        }

        private static string Hash(string text)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string ReadText(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static Dictionary<string, string> Form(string body)
        {
            return body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : string.Empty);
        }

        private static string Get(Dictionary<string, string> form, string key)
        {
            string value;
            return form.TryGetValue(key, out value) ? value : null;
        }

        private static void Send(HttpListenerContext context, int status, JObject json)
        {
            Send(context, status, "application/json", Encoding.UTF8.GetBytes(json.ToString()));
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private sealed class Account
        {
            public readonly string Id = Guid.NewGuid().ToString();
            public string Email, Phone, Password, Nickname, Endpoint, VerificationCode;
            public bool Verified = true, Consented = true, Newsletter;
            public readonly Dictionary<string, XElement> UserInfo = new Dictionary<string, XElement>();
            public readonly Dictionary<string, XElement> Settings = new Dictionary<string, XElement>();
            public readonly Dictionary<string, XElement> Devices = new Dictionary<string, XElement>();
            public readonly Dictionary<string, XElement> Warranty = new Dictionary<string, XElement>();
            public readonly HashSet<string> SearchIds = new HashSet<string>();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

            public bool Is(string login)
            {
                return !string.IsNullOrEmpty(login) && (string.Equals(login, Email, StringComparison.OrdinalIgnoreCase) || login == Phone);
            }
        }

        private sealed class Grant
        {
            public Account Account;
            public string Session, ClientId;
            public DateTime Expires;
        }

        private sealed class Upload
        {
            public Account Account;
            public string Name;
            public long Size;
        }

        private sealed class CopError : Exception
        {
            public readonly string Code;

            public CopError(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public readonly string Error;

            public HttpError(int status, string error, string message) : base(message)
            {
                Status = status;
                Error = error;
            }
        }
    }

    /// <summary>
    /// CloudServer.exe [--port 8790] [--data accounts.xml] [--catalogue folder]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8790;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml"), catalogue = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    data = args[i + 1];
                else if (args[i] == "--catalogue")
                    catalogue = args[i + 1];
            }
            using (CloudServer server = new CloudServer(port, data, catalogue))
            {
                server.Start();
                Console.WriteLine("Cloud stand-in listening on {0}", server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
