/*
 * Opens the main window, giving each instance its own MainShellViewModel.
 */
using System.Windows;
using SyveRio.ViewModels;

namespace SyveRio.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            DataContext = new MainShellViewModel();
        }
    }
}
