using System;

namespace Ixtelin.Storage
{
    /// <summary>
    /// The local side of an account: where its files live.
    /// </summary>
    public class IxtelinUserAccount
    {
        public string HomeFolder { get; set; }
    }

    /// <summary>
    /// The user that a login made current: the cloud's id and session token, the OAuth access
    /// token, and how the login was made.
    /// </summary>
    public class IxtelinUser
    {
        public string LoggedInAs { get; set; }
        public string NickName { get; set; }
        public string ServerID { get; set; }
        public string ServerToken { get; set; }
        public string AccessToken { get; set; }
        public DateTime AccessTokenExpirationDate { get; set; }
        public LoginTypes LoginType { get; set; }
        public bool LoginExt { get; set; }
        public AccountStatus Status { get; set; }
        public IxtelinUserAccount UserAccount { get; set; }

        public bool OfflineMode
        {
            get { return Status == AccountStatus.Offline; }
        }

        public override bool Equals(object obj)
        {
            IxtelinUser other = obj as IxtelinUser;
            return other != null && string.Equals(ServerID, other.ServerID) && string.Equals(LoggedInAs, other.LoggedInAs, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (ServerID ?? string.Empty).GetHashCode();
        }
    }
}
