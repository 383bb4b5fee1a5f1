/*
 * Describes one saved login and passes itself to the shared MainStorage instance to log in or to
 * be saved. The user name is kept as plain text in a private field, but in the data contract it
 * appears as Base64 of its UTF-8 bytes.
 */
using System;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract(Name = "RzLogin", Namespace = "")]
    public class RzLogin
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private string _username;
        [DataMember(Name = "UserName", Order = 11)]
        public string UserName
        {
            // An unset name reads as an empty string instead of throwing. For example, a stored
            // name "ab" reads as "YWI=".
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(_username ?? string.Empty)); }
            // The setter decodes, so the value must already be Base64. A null or malformed value
            // throws from Convert.FromBase64String.
            set { _username = Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        }

        [DataMember(Name = "StayLoggedIn", Order = 12)]
        public bool StayLoggedIn { get; set; }

        [DataMember(Name = "Mode", Order = 13)]
        public AccountMode Mode { get; set; }

        [DataMember(Name = "RootDirectory", Order = 14)]
        public string RootDirectory { get; internal set; }


        [DataMember(Name = "LastLoginTime", Order = 15)]
        public DateTime LastLoginTime { get; internal set; }


        public bool Login()
        {
            LoginResponse response = Singleton<MainStorage>.Instance.Login(this);
            // Success is judged by whether MainStorage holds a current user after the call.
            return Singleton<MainStorage>.Instance.CurrentUser != null;
        }

        /// <summary>
        /// Used by the object initializers in RzLogins.copy.
        /// </summary>
        internal RzLogin()
        {
        }

        public RzLogin(string username, bool stayLoggedIn = true, AccountMode mode = AccountMode.Online)
        {
            // The username argument must be Base64, because it goes through the decoding setter.
            UserName = username;
            StayLoggedIn = stayLoggedIn;
            Mode = mode;
            RootDirectory = string.Empty; // always empty since most of the time it is not used
            LastLoginTime = DateTime.MinValue;
        }

        public LoginResponse Login(string password)
        {
            return Singleton<MainStorage>.Instance.Login(password, this);
        }

        public void Save()
        {
            Singleton<MainStorage>.Instance.SaveLogin(this);
        }
    }
}
