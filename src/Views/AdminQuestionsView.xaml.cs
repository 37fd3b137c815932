/*
 * Code-behind for a user control that only calls InitializeComponent.
 */
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class AdminQuestionsView : UserControl
    {
        public AdminQuestionsView()
        {
            InitializeComponent();
        }
    }
}
