/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class AdminCoursesView : UserControl
    {
        public AdminCoursesView()
        {
            InitializeComponent();
        }
    }
}
