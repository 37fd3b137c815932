/*
 * Code-behind for the student profile view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class StudentProfileView : UserControl
    {
        public StudentProfileView()
        {
            InitializeComponent();
        }
    }
}
