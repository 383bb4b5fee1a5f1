/*
 * Shows a window while no device is connected, kept as one shared instance through the static
 * ShowNoDevice and HideNoDevice methods. ShowNoDevice creates and shows the window on the first
 * call and only activates it while it is open. HideNoDevice closes it and clears the shared
 * reference so a later call builds a new one. On load the window shows the logged-in user's name.
 * An accounts button opens a menu beside that name, offering a password change and logout, while
 * the title-bar buttons minimize, close or open links read from the window's resources.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System;
using System.Windows.Controls;


using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.Emily.Settings
{
    /// <summary>
    /// Interaction logic for noDeviceConnected.xaml
    /// </summary>
    public partial class NoDeviceConnected : Window
    {
        /// <summary>
        /// Null whenever no window is open; ShowNoDevice sets it and HideNoDevice clears it.
        /// </summary>
        public static NoDeviceConnected prompt;
        
        public NoDeviceConnected()
        {
            InitializeComponent();
        }

        #region Title Bar Events
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing through HideNoDevice keeps prompt in step, so the next ShowNoDevice creates
            // a fresh window rather than activating a closed one.
            HideNoDevice();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnFacebook_Click(object sender, RoutedEventArgs e)
        {
            Process.Start( new ProcessStartInfo( this.FindResource( "URL_FACEBOOK" ) as string ) );
        }

        private void btnTwitter_Click(object sender, RoutedEventArgs e)
        {
            Process.Start( new ProcessStartInfo( this.FindResource( "URL_TWITTER" ) as string ) );
        }

        private void btnIxtelinStore_Click(object sender, RoutedEventArgs e)
        {
            Process.Start( new ProcessStartInfo( this.FindResource( "URL_RAZERSTORE" ) as string ) );
        }

        private void btnIxtelinCult_Click(object sender, RoutedEventArgs e)
        {
            Process.Start( new ProcessStartInfo( this.FindResource( "URL_RAZERCULT" ) as string ) );
        }
        #endregion

        private void mnuChangePassword_Click(object sender, RoutedEventArgs e)
        {
            Dialogs.ChangePassword();
        }

        private void mnuChangeUser_Click(object sender, RoutedEventArgs e)
        {
            // If the user declines, the window stays open and nothing else happens.
            if ( !Dialogs.ConfirmLogOut( ) )
            {
                return;
            }
            // The window is closed before the logout itself runs.
            HideNoDevice();
            Dialogs.Logout( );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetCurrentUser();
        }

        private void GetCurrentUser()
        {
            string currentUser = Singleton<MainStorage>.Instance.CurrentUser.LoggedInAs;
            // Cleared first, so an empty login name leaves the label blank.
            lblCurrentUser.Content = string.Empty;
            if (!currentUser.Equals(string.Empty))
            {
                lblCurrentUser.Content = currentUser;
            }
        }

        private void btnAccounts_Click(object sender, RoutedEventArgs e)
        {
            // Anchoring to the user label places the menu beside the displayed name.
            LeftClickMenu.PlacementTarget = lblCurrentUser;
            LeftClickMenu.IsOpen = true;
        }

        private void btnAccountOptions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a right-click closes the menu; other buttons leave it as it is.
            if (e.ChangedButton == MouseButton.Right)
            {
                LeftClickMenu.IsOpen = false;
            }
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging it with the left button.
            this.DragMove();
        }

        public static void ShowNoDevice()
        {
            // A repeated call brings the open window to the front instead of opening a second one.
            if (prompt == null)
            {
                prompt = new NoDeviceConnected();
                prompt.Show();
            }
            else
            {
                prompt.Activate();
                return;
            }
        }
        public static void HideNoDevice()
        {
            if (prompt != null)
            {
                prompt.Close();
                prompt = null;
            }
        }

    }//Close NoDeviceConnected
}
