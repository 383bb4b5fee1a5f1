using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtelin.Storage
{
    public sealed partial class EndpointAccountManager
    {
        /// <summary>
        /// Reads every account file in the accounts folder; a file that holds no account is
        /// skipped.
        /// </summary>
        public void Load()
        {
            _accounts = new List<IxtelinEndpointAccount>();
            if (!Directory.Exists(_homeFolderEndpointAccounts))
                return;
            foreach (string file in Directory.GetFiles(_homeFolderEndpointAccounts))
            {
                IxtelinEndpointAccount account = IxtelinEndpointAccount.LoadObject(typeof(IxtelinEndpointAccount), file) as IxtelinEndpointAccount;
                if (account != null)
                    _accounts.Add(account);
            }
        }

        /// <summary>
        /// A new file in the folder for one more account: the account name, numbered when that
        /// file is taken.
        /// </summary>
        public static string BuildAccountFilePath(string homeFolder, string accountName)
        {
            Directory.CreateDirectory(homeFolder);
            string path = Path.Combine(homeFolder, accountName);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(homeFolder, accountName + "_" + i);
            return path;
        }
    }
}
