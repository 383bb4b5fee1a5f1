using System;
using System.Text;
using Ixtelin.Emily.Settings;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;
using Xunit;

namespace Ixtelin.Tests
{
    public class SettingsWindowTests
    {
        // N1: the window's account menu changes the password and logs out through 007, against
        // the cloud stand-in. Dialogs' WPF prompts cannot run under Mono; the calls behind them do.
        [Fact]
        public void ChangePasswordThenLogOut()
        {
            using (new CloudFixture())
            {
                RzLogin login = new RzLogin(Convert.ToBase64String(Encoding.UTF8.GetBytes("user@ixtelin.test")));
                Assert.Equal(LoginStatus.Success, login.Login("secret").Status);
                Assert.Equal(ChangePasswordStatus.InvalidData, Dialogs.ChangePassword("wrong", "fresh", "fresh"));
                Assert.Equal(ChangePasswordStatus.InvalidData, Dialogs.ChangePassword("secret", "fresh", "other"));
                Assert.Equal(ChangePasswordStatus.Success, Dialogs.ChangePassword("secret", "fresh", "fresh"));
                Assert.Equal("fresh", SavedCredentials.LoadCredentials().Password);

                IxtelinUser user = MainStorage.Instance.CurrentUser;
                Dialogs.Logout();
                Assert.Null(MainStorage.Instance.CurrentUser);
                Assert.Equal(ChangePasswordStatus.NotLoggedIn, Dialogs.ChangePassword("fresh", "again", "again"));
                // The cloud ended the session and keeps the new password.
                COPRequest stale = COPManager.Instance.GetChangePasswordRequest(new ChangePasswordRequest
                    { ID = user.ServerID, Token = user.ServerToken, OldPassword = "fresh", NewPassword1 = "again", NewPassword2 = "again" });
                stale.Execute();
                Assert.False(stale.Success);
                Assert.NotEqual(LoginStatus.Success, login.Login("secret").Status);
                Assert.True(login.Login());
                Assert.Equal(ChangePasswordStatus.Success, Dialogs.ChangePassword("fresh", "secret", "secret"));
            }
        }
    }
}
