using System.Windows;
using SyveRio.ViewModels;

namespace SyveRio.Views
{
    public partial class LoginView : Window
    {
        private readonly LoginViewModel _viewModel = new LoginViewModel();

        public LoginView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        /// <summary>
        /// PasswordBox offers no bindable text, so its value is handed to the view model here.
        /// </summary>
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.Password = PasswordInput.Password;
        }
    }
}
