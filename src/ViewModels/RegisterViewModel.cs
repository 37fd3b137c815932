/*
 * Backs the registration form. The register command validates five text fields locally, sends
 * name, email, phone and password to AuthService, and on success replaces the main window with the
 * main view; otherwise it shows the service's message. IsLoading is set around the awaited call
 * and mirrored by IsNotLoading for bindings. A second command returns to the login window.
 */
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Services;
using SyveRio.Views;

namespace SyveRio.ViewModels
{
    public class RegisterViewModel : BaseViewModel
    {
        private string _name = string.Empty;
        private string _email = string.Empty;
        private string _phone = string.Empty;
        private string _password = string.Empty;
        private string _confirmPassword = string.Empty;
        private bool _isLoading;
        private string _errorMessage = string.Empty;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public string Phone
        {
            get => _phone;
            set => SetProperty(ref _phone, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set => SetProperty(ref _confirmPassword, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (SetProperty(ref _isLoading, value))
                {
                    // IsNotLoading is computed, so its change is raised here together with
                    // IsLoading.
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

        public ICommand RegisterCommand { get; }
        public ICommand GoToLoginCommand { get; }

        public RegisterViewModel()
        {
            RegisterCommand = new RelayCommand(ExecuteRegister);
            GoToLoginCommand = new RelayCommand(ExecuteGoToLogin);
        }

        private async void ExecuteRegister()
        {
            // Every field is required, and whitespace-only counts as missing. These checks return
            // before IsLoading changes, so the form stays enabled and only the message updates.
            if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email) || 
                string.IsNullOrWhiteSpace(Phone) || string.IsNullOrWhiteSpace(Password) || 
                string.IsNullOrWhiteSpace(ConfirmPassword))
            {
                ErrorMessage = "يرجى تعبئة جميع الحقول.";
                return;
            }

            // String != compares ordinally, so a difference in case or a trailing space fails the
            // match. ConfirmPassword itself is never sent to the service.
            if (Password != ConfirmPassword)
            {
                ErrorMessage = "كلمات المرور غير متطابقة.";
                return;
            }

            IsLoading = true;
            // Clears any earlier validation message before the request starts.
            ErrorMessage = string.Empty;

            var (success, message) = await AuthService.Instance.Register(Name, Email, Phone, Password);
            // Cleared right after the await so that both branches leave the form enabled; on
            // success the window is closed anyway.
            IsLoading = false;

            if (success)
            {
                // Navigate to main dashboard
                var mainWindow = new MainView();
                mainWindow.Show();
                System.Windows.Application.Current.MainWindow.Close();
                System.Windows.Application.Current.MainWindow = mainWindow;
            }
            else
            {
                ErrorMessage = message;
            }
        }

        private void ExecuteGoToLogin()
        {
            var loginWindow = new LoginView();
            loginWindow.Show();
            // The login window is shown before the current main window closes, and is then made
            // the main window.
            System.Windows.Application.Current.MainWindow.Close();
            System.Windows.Application.Current.MainWindow = loginWindow;
        }
    }
}
