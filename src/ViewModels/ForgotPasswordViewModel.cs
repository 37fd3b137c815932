/*
 * Backs a password-reset screen. The reset command checks that an email was entered, asks
 * AuthService to send a reset for it, and shows the returned message in a colour that differs
 * between success and failure. IsLoading is set around the awaited call, and through IsNotLoading
 * it lets bindings disable input while the call runs. The other command swaps the application's
 * main window for a new login window.
 */
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Services;
using SyveRio.Views;

namespace SyveRio.ViewModels
{
    public class ForgotPasswordViewModel : BaseViewModel
    {
        private string _email = string.Empty;
        private bool _isLoading;
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Starts as the failure colour, so any message shown before a reset attempt uses it; every
        /// branch of ExecuteResetPassword sets the colour again before writing the message.
        /// </summary>
        private string _messageColor = "#FF5252";

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (SetProperty(ref _isLoading, value))
                {
                    // IsNotLoading has no backing field, so its change has to be announced here
                    // whenever IsLoading actually changes.
                    OnPropertyChanged(nameof(IsNotLoading));
                }
            }
        }

        public bool IsNotLoading => !IsLoading;

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public string MessageColor
        {
            get => _messageColor;
            set => SetProperty(ref _messageColor, value);
        }

        public ICommand ResetPasswordCommand { get; }
        public ICommand GoToLoginCommand { get; }

        public ForgotPasswordViewModel()
        {
            ResetPasswordCommand = new RelayCommand(ExecuteResetPassword);
            GoToLoginCommand = new RelayCommand(ExecuteGoToLogin);
        }

        /// <summary>
        /// An empty or whitespace-only email stops before any network call. Otherwise the old
        /// message is cleared first so it does not stay visible during the await.
        /// </summary>
        private async void ExecuteResetPassword()
        {
            if (string.IsNullOrWhiteSpace(Email))
            {
                MessageColor = "#FF5252";
                ErrorMessage = "يرجى إدخال البريد الإلكتروني.";
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            var (success, message) = await AuthService.Instance.ForgotPassword(Email);
            // Reset before the branches so the form is enabled again whichever result comes back.
            IsLoading = false;

            if (success)
            {
                MessageColor = "#4CAF50";
                ErrorMessage = message;
            }
            else
            {
                MessageColor = "#FF5252";
                ErrorMessage = message;
            }
        }

        private void ExecuteGoToLogin()
        {
            var loginWindow = new LoginView();
            loginWindow.Show();
            // The new window is shown before the current main window closes, then registered as
            // MainWindow so the next navigation closes it in turn.
            App.Current.MainWindow.Close();
            App.Current.MainWindow = loginWindow;
        }
    }
}
