/*
 * Opens a window bound to a new DeviceMismatchViewModel, one per window.
 */
using System.Windows;
using SyveRio.ViewModels;

namespace SyveRio.Views
{
    public partial class DeviceMismatchView : Window
    {
        public DeviceMismatchView()
        {
            InitializeComponent();
            DataContext = new DeviceMismatchViewModel();
        }
    }
}
