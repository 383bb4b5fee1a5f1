/*
 * Keeps the endpoint accounts in memory and on disk. It finds accounts by user and project name,
 * creates or updates them, and deletes their files. The static constructor reads two file names
 * through StringDecoder. The instance constructor builds the storage path under the common
 * application data folder and then calls Load. Accounts from SetupAccount go into the Accounts
 * list. The single current account from SetupAccountEx lives only in _currentAccount, and the
 * FindAccount() and DeleteAccount() overloads without parameters act on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Ixtelin.Emily.Common;
using SmartAssembly.Delegates;
using SmartAssembly.HouseOfCards;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Endpoint data access manager. Provide facility to find an existing endpoint or create one if it does not exists in the system.
    /// </summary>
    public sealed partial class EndpointAccountManager
    {
        /// <summary>
        /// Created once per type, from the declaring type of the running static initializer.
        /// </summary>
        internal static readonly ILogger Logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        static string _strFileEndpointPickerUserAccounts;

        internal static string DefaultProjectFileName;

        /// <summary>
        /// Static fields are never serialized, so this attribute has no effect on serialization
        /// here.
        /// </summary>
        [NonSerialized]
        internal static GetString StringDecoder;

        string _folderEndpointPicker;
        string _folderEndpointPickerUserAccounts;

        IxtelinEndpointAccount _currentAccount;

        public string _homeFolderEndpointAccounts;

        List<IxtelinEndpointAccount> _accounts;
        public List<IxtelinEndpointAccount> Accounts { get => _accounts; set => _accounts = value; }

        static EndpointAccountManager()
        {
            // This call comes first because the next two lines invoke StringDecoder and need the
            // delegate to be in place.
            Strings.CreateGetStringDelegate(typeof(EndpointAccountManager));
            _strFileEndpointPickerUserAccounts = StringDecoder.Invoke(7415);
            DefaultProjectFileName = StringDecoder.Invoke(28954);
        }

        public EndpointAccountManager()
        {
            _folderEndpointPicker = Storage_Project.RzEndpointPicker.ToString();
            // The format is filled with the project of the MainStorage singleton, so that instance
            // must exist before any manager is constructed.
            _folderEndpointPickerUserAccounts = string.Format(StringDecoder.Invoke(28851), Singleton<MainStorage>.Instance.Project.ToString());

            var commonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringDecoder.Invoke(5490));

            var folderEndpoint = Path.Combine(commonFolder, _folderEndpointPicker);
            // The result is common data folder, then the StringDecoder folder, then the endpoint
            // picker folder, then the accounts file name. SetupAccountEx later combines one more
            // segment onto it.
            _homeFolderEndpointAccounts = Path.Combine(folderEndpoint, _strFileEndpointPickerUserAccounts);
            // Load runs only after every path field above has been set.
            Load();
        }
        /// <summary>
        /// Find the current account
        /// </summary>
        public IxtelinEndpointAccount FindAccount()
        {
            return _currentAccount;
        }
        /// <summary>
        /// Find an account by the user name and project name
        /// </summary>
        public IxtelinEndpointAccount FindAccount(string userName, string projectName)
        {
            // A null or empty name on either side means no lookup is done.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(projectName))
                return null;

            if (_accounts == null)
                return null;

            IxtelinEndpointAccount acc = null;

            // The comparison ignores case and the first match wins. For example, "Alice"/"Demo"
            // finds an account stored as "alice"/"DEMO".
            foreach (var account in _accounts)
            {
                if (String.Compare(userName, account.UserName, true) == 0 && String.Compare(projectName, account.ProjectName, true) == 0)
                {
                    acc = account;
                    break;
                }
            }
            return acc;
        }
        /// <summary>
        /// Remove an account from list and file system
        /// </summary>
        public void DeleteAccount(IxtelinEndpointAccount acct)
        {
            if (acct == null)
                return;

            // The file is deleted before the list entry is removed. An account that is not in the
            // list still has its file deleted.
            SafeFile.SafeDelete(acct.AccountFile);
            _accounts.Remove(acct);
        }
        /// <summary>
        /// Remove the current account from list and file system
        /// </summary>
        public void DeleteAccount()
        {
            if (_currentAccount == null)
                return;

            // The file is removed and the current account is forgotten, so SetupAccountEx makes a
            // new one.
            SafeFile.SafeDelete(_currentAccount.AccountFile);
            _currentAccount = null;
        }
        /// <summary>
        /// Find an existing account, or creating a new endpoint account
        /// </summary>
        public IxtelinEndpointAccount SetupAccount(string userName, string projectName, string endpointName, string endpointHash)
        {
            var account = FindAccount(userName, projectName);

            if (account == null)
            {
                var homeFolder = _homeFolderEndpointAccounts;
                // Every new account gets its path from the same home folder and
                // DefaultProjectFileName. The user and project do not feed into the path.
                var accountName = DefaultProjectFileName;
                var fullAccountFile = BuildAccountFilePath(homeFolder, accountName);

                account = new IxtelinEndpointAccount(projectName, userName, fullAccountFile, endpointName, endpointHash);
                _accounts.Add(account);
            }
            else
            {
                // An existing account keeps its file path and names; only the endpoint fields
                // change before it is saved again.
                account.EndpointName = endpointName;
                account.EndpointHash = endpointHash;
            }

            // Saving happens on both branches, so a call always rewrites the account file.
            account.SaveStorage(account.AccountFile);

            return account;
        }
        /// <summary>
        /// Find the current endpoint account, or create a new endpoint account
        /// </summary>
        public IxtelinEndpointAccount SetupAccountEx(string userName, string projectName, string endpointName, string endpointHash)
        {
            if (_currentAccount == null)
            {
                var homeFolder = _homeFolderEndpointAccounts;
                // This name was formatted with the MainStorage project at construction time, not
                // with the projectName argument.
                var accountName = _folderEndpointPickerUserAccounts;

                var fullAccountFile = Path.Combine(homeFolder, accountName);

                // The new account is held only in _currentAccount and is not added to Accounts, so
                // the two-argument FindAccount does not see it.
                _currentAccount = new IxtelinEndpointAccount(projectName, userName, fullAccountFile, endpointName, endpointHash);
            }
            else
            {
                // ProjectName and AccountFile of an existing current account stay unchanged.
                _currentAccount.EndpointName = endpointName;
                _currentAccount.EndpointHash = endpointHash;
                _currentAccount.UserName = userName;
            }

            _currentAccount.SaveStorage(_currentAccount.AccountFile);

            return _currentAccount;
        }
    }
}
