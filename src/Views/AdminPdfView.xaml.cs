/*
 * Code-behind for a user control whose layout comes entirely from XAML.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class AdminPdfView : UserControl
    {
        public AdminPdfView()
        {
            InitializeComponent();
        }
    }
}
