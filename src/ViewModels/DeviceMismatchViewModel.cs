/*
 * Exposes two commands. One opens a WhatsApp chat link for a fixed number in the default handler
 * and ignores any failure; the other signs the user out and replaces the application's main window
 * with a new login window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Views;
using SyveRio.Services;

namespace SyveRio.ViewModels
{
    public class DeviceMismatchViewModel : BaseViewModel
    {
        public ICommand OpenWhatsappCommand { get; }
        public ICommand LogoutCommand { get; }

        public DeviceMismatchViewModel()
        {
            OpenWhatsappCommand = new RelayCommand(ExecuteOpenWhatsapp);
            LogoutCommand = new RelayCommand(ExecuteLogout);
        }

        private void ExecuteOpenWhatsapp()
        {
            try
            {
                string numberClean = "+970599000000".Replace("+", "");
                string url = $"https://wa.me/{numberClean}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// The login window is shown before the old main window closes, so at least one window
        /// stays open throughout the swap; MainWindow is then set to the login window.
        /// </summary>
        private void ExecuteLogout()
        {
            AuthService.Instance.SignOut();
            
            var loginView = new LoginView();
            loginView.Show();

            Application.Current.MainWindow.Close();
            Application.Current.MainWindow = loginView;
        }
    }
}
