/*
 * Loads this user control's XAML layout and sets no data context itself.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class StudentFilesView : UserControl
    {
        public StudentFilesView()
        {
            InitializeComponent();
        }
    }
}
