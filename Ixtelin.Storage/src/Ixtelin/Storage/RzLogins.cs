/*
 * Stores the saved logins as XML in an Ixtelin folder under the Windows user's folder. Load reads
 * RzLogins.xml. When that yields null, it tries copy, which parses the older ltoaps.xml with LINQ
 * to XML and decrypts each entry's Password field. If copy also gives null, Load uses the shared
 * defaultValues, and in either case it writes the result back. saveLogin adds or updates an entry,
 * stamps it from the current MainStorage user, marks it as the last login and rewrites the whole
 * file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    [DataContract(Name = "RzLogins", Namespace = "")]
    internal sealed class RzLogins
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        [DataMember(Name = "Version", Order = 10)]
        public int Version { get; internal set; }

        private string _lastLoginUserName;
        [DataMember(Name = "LastLoginUserName", Order = 11)]
        public string LastLoginUserName
        {
            // Same Base64 round trip as RzLogin.UserName: the getter encodes and the setter
            // decodes.
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(_lastLoginUserName ?? string.Empty)); }
            set { _lastLoginUserName = Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        }

        [DataMember(Name = "AllLogins", Order = 12)]
        public List<RzLogin> AllLogins { get; set; }

        private void save()
        {
            string s = this.Serialize();
            // The whole list is serialized and the file is overwritten on each save.
            FileName.Write(s);
        }

        /// <summary>
        /// Load hands back this same static instance rather than a copy, so later saveLogin calls
        /// add to it.
        /// </summary>
        internal static RzLogins defaultValues = new RzLogins
                                                     {
                                                         Version = 1,
                                                         LastLoginUserName = string.Empty,
                                                         AllLogins = new List<RzLogin>()
                                                     };

        internal static RzLogins Load()
        {
            string filename = FileName;
            var logins = Util.LoadFromXML<RzLogins>(filename);

            // A null result from the current file is the only case that triggers migration and a
            // save.
            if(logins == null)
            {
                logins = copy() ?? defaultValues;

                // might as well save it!
                logins.save();
            }
            return logins;
        }

        internal static RzLogins copy()
        {
            RzLogins logins = null;

            // The older file is looked for in the same folder as the current one.
            string oldfilename = Path.Combine(Folder, @"ltoaps.xml");

            // Any failure returns null so that Load falls back to defaults. This covers a missing
            // file, a missing required element (its .Value throws), a bad number, bad Base64 or a
            // failed decryption.
            try
            {
                var xmlReader = XDocument.Load(oldfilename);

                XElement rzLoginsNode = xmlReader.Element(@"RzLogins");
                XElement versionNode = rzLoginsNode.Element(@"Version");
                XElement lastLoginNode = rzLoginsNode.Element(@"LastLoginUserName");
                XElement autoLoginNode = rzLoginsNode.Element(@"AutoLogin");
                XElement lastTimeNode = rzLoginsNode.Element(@"LastTimeLoggedIn");
                XElement loginsNode = rzLoginsNode.Element(@"Logins");
                IEnumerable<XElement> loginNodes = loginsNode.Elements(@"RzLogin");

                // A missing Version node means version 0, which picks the V0 decryption. A
                // non-numeric value throws and abandons the whole migration.
                int version = versionNode == null ? 0 : int.Parse(versionNode.Value);

                string lastlogin = lastLoginNode.Value.Trim();

                // Only the exact, case-sensitive text "True" enables auto login.
                bool autologin = autoLoginNode.Value == @"True";

                // If LastTimeLoggedIn does not parse, every entry gets a time one day before now.
                // The node itself must still exist.
                DateTime minDateTime = DateTime.Now.AddDays(-1);
                DateTime parsedTime;
                if (DateTime.TryParse(lastTimeNode.Value, out parsedTime))
                {
                    minDateTime = parsedTime;
                }

                // lastlogin passes through the decoding setter, so the old file's value must
                // already be Base64.
                logins = new RzLogins
                             {
                                 Version = 1,
                                 LastLoginUserName = lastlogin,
                                 AllLogins = new List<RzLogin>()
                             };

                foreach (var xElement in loginNodes)
                {
                    XElement rememberNode = xElement.Element(@"Remember");
                    string username = xElement.Element(@"UserName").Value;
                    // A missing Remember element counts as "False", which later gives Offline
                    // mode.
                    string remember = rememberNode == null ? @"False" : rememberNode.Value;

                    // Version 0 uses the V0 key pair, and every other version uses V1.
                    string data = version == 0 ? DecryptPasswordV0(xElement.Element(@"Password").Value) : DecryptPasswordV1(xElement.Element(@"Password").Value);

                    string[] items = data.Split(new char[] { '|' });
                    // Only data with exactly three '|' fields and "raWin" in the middle triggers
                    // SaveAll. The first field goes with the third, and the log masks the third.
                    if (items.Length == 3 && items[1] == "raWin")
                    {
                        string.Format(@"{0}", items[0]).SaveAll(items[2]);
                        _logger.Info("Fixing_DmLogin.saveAll: {0} | {1}", items[0], "****");
                    }

                    // StayLoggedIn is set only on the entry whose raw name equals the old
                    // last-login name, and only when auto login was on. Mode is Offline only for
                    // the exact text "False"; any other value, such as "false", gives Online.
                    var login = new RzLogin
                    {
                        UserName = username,
                        StayLoggedIn = autologin && lastlogin == username,
                        Mode = remember == @"False" ? AccountMode.Offline : AccountMode.Online,
                        RootDirectory = string.Empty, // always empty since most of the time it is not used
                        LastLoginTime = minDateTime // apparently they are all off ... use the main node's version
                    };

                    logins.AllLogins.Add(login);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Storage.RzLogins.copy: {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                // A partly built result is discarded, so callers get either a full migration or
                // nothing.
                logins = null;
            }

            return logins;
        }

        private void fixit0(string data, string[] items)
        {
            string[] test = data.Split(new string[] { "raWin" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void fixit1(string data)
        {
        }

        /// <summary>
        /// Decrypts Base64 input with AES, using a fixed key and IV taken from the UTF-8 bytes of
        /// literal strings. It writes through a CryptoStream into memory and reads the plaintext as
        /// UTF-16.
        /// </summary>
        static string DecryptPasswordV0(string input)
        {
            string s = string.Empty;

            using (var msDecrypt = new MemoryStream())
            {
                var aesProvider = System.Security.Cryptography.Aes.Create();
                var csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt,
                    aesProvider.CreateDecryptor(Encoding.UTF8.GetBytes(@"<V0_KEY_PLACEHOLDER>"), Encoding.UTF8.GetBytes(@"<V0_IV_PLACEHOLDER>")), System.Security.Cryptography.CryptoStreamMode.Write);

                byte[] buf = Convert.FromBase64String(input);
                csDecrypt.Write(buf, 0, buf.Length);
                // FlushFinalBlock processes the last block and strips padding. Without it the end
                // of the plaintext would be missing from the stream.
                csDecrypt.FlushFinalBlock();

                s = Encoding.Unicode.GetString(msDecrypt.ToArray());
            }

            return s;
        }

        /// <summary>
        /// Identical to DecryptPasswordV0 except for its key and IV. It is chosen for files whose
        /// version is not 0.
        /// </summary>
        static string DecryptPasswordV1(string input)
        {
            string s = string.Empty;

            using (var msDecrypt = new MemoryStream())
            {
                var aesProvider = System.Security.Cryptography.Aes.Create();
                var csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt,
                    aesProvider.CreateDecryptor(Encoding.UTF8.GetBytes(@"<V1_KEY_PLACEHOLDER>"), Encoding.UTF8.GetBytes(@"<V1_IV_PLACEHOLDER>")), System.Security.Cryptography.CryptoStreamMode.Write);

                byte[] buf = Convert.FromBase64String(input);
                csDecrypt.Write(buf, 0, buf.Length);
                csDecrypt.FlushFinalBlock();

                s = Encoding.Unicode.GetString(msDecrypt.ToArray());
            }

            return s;
        }

        internal void saveLogin(RzLogin login)
        {
            var lastlogin = findLogin(login.UserName);
            // When no entry matches, the passed object itself is appended, so later changes to it
            // show up in the list.
            if(lastlogin == null)
            {
                AllLogins.Add(login);
                lastlogin = login;
            }
            lastlogin.LastLoginTime = DateTime.Now;
            // Must run after a successful login, because it reads the current user's home folder.
            lastlogin.RootDirectory = Singleton<MainStorage>.Instance.CurrentUser.UserAccount.HomeFolder;

            // The getter gives Base64 and the setter decodes it, so the plain name is what gets
            // stored.
            LastLoginUserName = lastlogin.UserName;

            save();
        }

        internal RzLogin findLogin(string username)
        {
            // Both sides go through Base64ToChar before comparing. If names repeat, the first
            // match wins.
            return AllLogins.FirstOrDefault( e => e.UserName.Base64ToChar() == username.Base64ToChar() );
        }

        internal RzLogin lastLogin
        {
            get
            {
                // This is the Base64 form, the same form the UserName getters return, so findLogin
                // compares like with like.
                string username = LastLoginUserName;
                return findLogin(username);
            }
        }

        internal bool AutoLoginEnabled
        {
            get
            {
                RzLogin login = lastLogin;
                // False when no saved entry matches, for example with the empty last-user name of
                // the defaults.
                return login == null ? false : login.StayLoggedIn;
            }
        }

        /// <summary>
        /// True when the credentials are the saved ones of their user.
        /// </summary>
        internal static bool IsValidLogin(SavedCredentials credentials)
        {
            SavedCredentials saved = SavedCredentials.LoadCredentials();
            // The user name match ignores case, but the password must match exactly. Missing
            // stored credentials give false.
            return saved != null && string.Equals(saved.UserName, credentials.UserName, StringComparison.OrdinalIgnoreCase) && saved.Password == credentials.Password;
        }

        internal static readonly string RZLOGINS_FOLDER = @"Ixtelin";
        internal static string Folder
        {
            get
            {
                MainStorage storage = Singleton<MainStorage>.Instance;
                string[] paths = new string[] { RZLOGINS_FOLDER };
                // The folder is the RZLOGINS_FOLDER name resolved by
                // MainStorage.WindowsUserFolder.
                string folder = storage.WindowsUserFolder(paths);
                return folder;
            }
        }

        internal static readonly string RZLOGINS_FILENAME = @"RzLogins.xml";

        internal static string FileName
        {
            get
            {
                string folder = Folder;
                string filename = RZLOGINS_FILENAME;
                string path = Path.Combine(folder, filename);
                return path;
            }
        }
    }
}
