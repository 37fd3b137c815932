/*
 * Opens the registration window and keeps one RegisterViewModel, so the password handlers below
 * write to the same object the bindings read.
 */
using System.Windows;
using SyveRio.ViewModels;

namespace SyveRio.Views
{
    public partial class RegisterView : Window
    {
        private readonly RegisterViewModel _viewModel = new RegisterViewModel();

        public RegisterView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        // PasswordBox offers no bindable text, so both values are handed over here.
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.Password = PasswordInput.Password;
        }

        private void ConfirmPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Each change copies the whole confirmation text, replacing the previous value.
            _viewModel.ConfirmPassword = ConfirmPasswordInput.Password;
        }
    }
}
