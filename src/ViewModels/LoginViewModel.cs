/*
 * Drives the login screen. Email/password sign-in and Google sign-in both go through AuthService.
 * On success they replace the main window with the main view, or with the device-mismatch view
 * when the service returns the DEVICE_MISMATCH message. A CacheService instance keeps two entries:
 * the remember-me choice, written whenever the checkbox changes, and the last signed-in email,
 * written or removed after each successful sign-in depending on that choice. The constructor reads
 * both back so a returning user sees the email prefilled, and two more commands switch to the
 * register and forgot-password windows.
 */
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Services;
using SyveRio.Views;

namespace SyveRio.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private string _email = string.Empty;
        private string _password = string.Empty;
        private bool _isRememberMe;
        /// <summary>
        /// Created in the constructor before any property is set, because the IsRememberMe setter
        /// writes through it.
        /// </summary>
        private readonly CacheService _cacheService;
        private bool _isLoading;
        private string _errorMessage = string.Empty;

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public bool IsRememberMe
        {
            get => _isRememberMe;
            set
            {
                if (SetProperty(ref _isRememberMe, value))
                {
                    // Stored as bool.ToString(), so as "True" or "False", which bool.TryParse in
                    // the constructor reads back.
                    _cacheService.CacheData("remember_me", value.ToString());
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (SetProperty(ref _isLoading, value))
                {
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

        public ICommand LoginCommand { get; }
        public ICommand GoogleLoginCommand { get; }
        public ICommand GoToRegisterCommand { get; }
        public ICommand GoToForgotPasswordCommand { get; }
        
        public LoginViewModel()
        {
            _cacheService = new CacheService();
            LoginCommand = new RelayCommand(ExecuteLogin);
            GoogleLoginCommand = new RelayCommand(ExecuteGoogleLogin);
            GoToRegisterCommand = new RelayCommand(GoToRegister);
            GoToForgotPasswordCommand = new RelayCommand(GoToForgotPassword);

            // A missing or unparsable entry falls back to true, so a first run remembers the email
            // by default. The field is set directly rather than through the property so that
            // reading the setting does not write it straight back to the cache.
            if (bool.TryParse(_cacheService.GetCachedData("remember_me"), out bool remember))
            {
                _isRememberMe = remember;
            }
            else
            {
                _isRememberMe = true;
            }

            if (_isRememberMe)
            {
                // When nothing was stored, the empty-string fallback keeps Email non-null for the
                // validation checks.
                Email = _cacheService.GetCachedData("remembered_email") ?? string.Empty;
            }
        }

        private void GoToRegister()
        {
            var registerWindow = new RegisterView();
            registerWindow.Show();
            App.Current.MainWindow.Close();
            App.Current.MainWindow = registerWindow;
        }

        private void GoToForgotPassword()
        {
            var forgotPasswordWindow = new ForgotPasswordView();
            forgotPasswordWindow.Show();
            App.Current.MainWindow.Close();
            App.Current.MainWindow = forgotPasswordWindow;
        }

        private async void ExecuteLogin()
        {
            // Both fields are required, and whitespace-only counts as empty. The check runs before
            // IsLoading is touched, so only the message changes.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "يرجى إدخال البريد الإلكتروني وكلمة المرور.";
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            var (success, message) = await AuthService.Instance.SignIn(Email, Password);
            IsLoading = false;

            if (success)
            {
                // The email is kept only while remember-me is on. Otherwise any earlier stored
                // email is removed so the field is not prefilled next time.
                if (IsRememberMe)
                {
                    _cacheService.CacheData("remembered_email", Email);
                }
                else
                {
                    _cacheService.Remove("remembered_email");
                }

                var mainWindow = new MainView();
                mainWindow.Show();
                App.Current.MainWindow.Close();
                App.Current.MainWindow = mainWindow;
            }
            else if (message == "DEVICE_MISMATCH")
            {
                // Reached when the service reports the exact text DEVICE_MISMATCH in place of a
                // displayable message; any other failure text is shown on the login screen.
                var deviceErrorWindow = new DeviceMismatchView();
                deviceErrorWindow.Show();
                App.Current.MainWindow.Close();
                App.Current.MainWindow = deviceErrorWindow;
            }
            else
            {
                ErrorMessage = message;
            }
        }

        private async void ExecuteGoogleLogin()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var googleAuth = new GoogleAuthSystemBrowser();
                // A null or empty token is handled in the else branch below as a cancelled browser
                // sign-in.
                string? idToken = await googleAuth.GetGoogleIdToken();

                if (!string.IsNullOrEmpty(idToken))
                {
                    var (success, message) = await AuthService.Instance.SignInWithGoogle(idToken);
                    IsLoading = false;

                    if (success)
                    {
                        // The Google path has no typed email, so the stored one comes from the
                        // signed-in user. If CurrentUser is null, the stored email is removed even
                        // when remember-me is on.
                        if (IsRememberMe && AuthService.Instance.CurrentUser != null)
                        {
                            _cacheService.CacheData("remembered_email", AuthService.Instance.CurrentUser.Email);
                        }
                        else
                        {
                            _cacheService.Remove("remembered_email");
                        }

                        var mainWindow = new MainView();
                        mainWindow.Show();
                        App.Current.MainWindow.Close();
                        App.Current.MainWindow = mainWindow;
                    }
                    else if (message == "DEVICE_MISMATCH")
                    {
                        var deviceErrorWindow = new DeviceMismatchView();
                        deviceErrorWindow.Show();
                        App.Current.MainWindow.Close();
                        App.Current.MainWindow = deviceErrorWindow;
                    }
                    else
                    {
                        ErrorMessage = message;
                    }
                }
                else
                {
                    IsLoading = false;
                    ErrorMessage = "تم إلغاء عملية تسجيل الدخول بجوجل.";
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the browser flow or the service ends up here, clearing the
                // loading state and showing the exception's message.
                IsLoading = false;
                ErrorMessage = ex.Message;
            }
        }
    }
}
