using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class StudentProfileView : UserControl
    {
        /// <summary>
        /// Page with an empty layout; it only loads its markup.
        /// </summary>
        public StudentProfileView()
        {
            InitializeComponent();
        }
    }
}
