/*
 * Holds the fields of one login request: a username, a password, a login type, a consent token, a
 * list of read tokens and a cached flag. The properties only read and write their backing fields,
 * with no checks. The constructors fill those fields directly. No constructor sets Type, so it
 * keeps its default value until a caller assigns it.
 */
using System.Collections.Generic;

namespace Ixtelin.Storage
{
    public class LoginRequestExWithTOS
    {
        private string _username;
        private string _password;
        private string _consenttoken;
        /// <summary>
        /// The caller's list is held by reference, so later changes to that list show through
        /// ReadTokens.
        /// </summary>
        private List<string> _readtokens;
        private bool _iscached;

        public LoginTypes Type { get; set; }

        public string Username
        {
            get
            {
                return this._username;
            }
            set
            {
                this._username = value;
            }
        }
        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                this._password = value;
            }
        }
        public string ConsentToken
        {
            get
            {
                return this._consenttoken;
            }
            set
            {
                this._consenttoken = value;
            }
        }
        public List<string> ReadTokens
        {
            get
            {
                return this._readtokens;
            }
            set
            {
                this._readtokens = value;
            }
        }
        public bool IsCached
        {
            get
            {
                return this._iscached;
            }
            set
            {
                this._iscached = value;
            }
        }
        /// <summary>
        /// Username and Password start as empty strings rather than null, while ConsentToken and
        /// ReadTokens stay null and IsCached stays false.
        /// </summary>
        public LoginRequestExWithTOS()
        {
            this.Username = string.Empty;
            this.Password = string.Empty;
        }
        /// <summary>
        /// Behaves like the five-argument constructor with isCached fixed to false.
        /// </summary>
        public LoginRequestExWithTOS(string username, string password, string consentToken, List<string> readTokens)
        {
            this.Username = username;
            this.Password = password;
            this.IsCached = false;
            this.ConsentToken = consentToken;
            this.ReadTokens = readTokens;
        }
        public LoginRequestExWithTOS(string username, string password, bool isCached, string consentToken, List<string> readTokens)
        {
            this.Username = username;
            this.Password = password;
            this.IsCached = isCached;
            this.ConsentToken = consentToken;
            this.ReadTokens = readTokens;
        }
    }
}
