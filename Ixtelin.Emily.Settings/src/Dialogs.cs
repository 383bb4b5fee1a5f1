using System;
using System.Windows;
using System.Windows.Controls;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;

namespace Ixtelin.Emily.Settings
{
    /// <summary>
    /// The dialogs of the window's account menu: change password and change user (log out).
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Asks for the old password and the new one twice, changes it and tells the result.
        /// </summary>
        public static void ChangePassword()
        {
            PasswordBox oldPassword = new PasswordBox(), newPassword1 = new PasswordBox(), newPassword2 = new PasswordBox();
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            Window window = new Window
            {
                Title = "Change Password", Content = panel, Owner = NoDeviceConnected.prompt,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            foreach (Tuple<string, PasswordBox> field in new[] { Tuple.Create("Old password", oldPassword),
                Tuple.Create("New password", newPassword1), Tuple.Create("Confirm new password", newPassword2) })
            {
                field.Item2.Width = 240;
                panel.Children.Add(new Label { Content = field.Item1 });
                panel.Children.Add(field.Item2);
            }
            Button ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(0, 12, 8, 0) };
            ok.Click += (sender, e) => window.DialogResult = true;
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { ok, new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(0, 12, 0, 0) } } });
            if (window.ShowDialog() != true)
                return;

            switch (ChangePassword(oldPassword.Password, newPassword1.Password, newPassword2.Password))
            {
                case ChangePasswordStatus.Success: RzMessageBox.ShowOK("Your password has been changed."); break;
                case ChangePasswordStatus.NotLoggedIn: RzMessageBox.ShowOK("Log in online to change your password."); break;
                case ChangePasswordStatus.ServiceNotAvailable: RzMessageBox.ShowOK("The service is not available. Please try again later."); break;
                default: RzMessageBox.ShowOK("The password was not changed: check the old password and type the same new password twice."); break;
            }
        }

        /// <summary>
        /// Changes the current user's password in the cloud. The saved credentials of that user
        /// get the new password, so the next login with them still works.
        /// </summary>
        public static ChangePasswordStatus ChangePassword(string oldPassword, string newPassword1, string newPassword2)
        {
            IxtelinUser user = Singleton<MainStorage>.Instance.CurrentUser;
            if (user == null || user.OfflineMode)
                return ChangePasswordStatus.NotLoggedIn;
            if (string.IsNullOrEmpty(oldPassword) || string.IsNullOrEmpty(newPassword1) || newPassword1 != newPassword2)
                return ChangePasswordStatus.InvalidData;

            COPRequest request = Singleton<COPManager>.Instance.GetChangePasswordRequest(new ChangePasswordRequest
            {
                ID = user.ServerID, Token = user.ServerToken,
                OldPassword = oldPassword, NewPassword1 = newPassword1, NewPassword2 = newPassword2
            });
            // Execute gives null when no answer could be read.
            if (request.Execute() == null)
                return ChangePasswordStatus.ServiceNotAvailable;
            if (!request.Success)
                return ChangePasswordStatus.InvalidData;

            SavedCredentials saved = SavedCredentials.LoadCredentials();
            if (saved != null && string.Equals(saved.UserName, user.LoggedInAs, StringComparison.OrdinalIgnoreCase))
                new SavedCredentials(saved.UserName, newPassword1) { RefreshToken = saved.RefreshToken }.SaveCredentials();
            return ChangePasswordStatus.Success;
        }

        /// <summary>
        /// True when the user confirms logging out.
        /// </summary>
        public static bool ConfirmLogOut()
        {
            return RzMessageBox.ShowYESNO("Log out and change user?");
        }

        /// <summary>
        /// Logs the current user out (the cloud session ends as well).
        /// </summary>
        public static void Logout()
        {
            Singleton<MainStorage>.Instance.Logout();
        }
    }
}
