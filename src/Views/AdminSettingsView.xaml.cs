/*
 * Code-behind for a user control with no logic beyond its XAML.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class AdminSettingsView : UserControl
    {
        public AdminSettingsView()
        {
            InitializeComponent();
        }
    }
}
