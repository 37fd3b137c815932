/*
 * Opens a window whose bindings read a ForgotPasswordViewModel created fresh for it.
 */
using System.Windows;
using SyveRio.ViewModels;

namespace SyveRio.Views
{
    public partial class ForgotPasswordView : Window
    {
        public ForgotPasswordView()
        {
            InitializeComponent();
            DataContext = new ForgotPasswordViewModel();
        }
    }
}
