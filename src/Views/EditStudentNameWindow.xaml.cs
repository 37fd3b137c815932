/*
 * Modal dialog that prefills a name. Save exposes the trimmed, non-blank text in StudentName with
 * DialogResult true; Cancel returns false and leaves StudentName empty.
 */
using System.Windows;

namespace SyveRio.Views
{
    public partial class EditStudentNameWindow : Window
    {
        public string StudentName { get; set; } = string.Empty;

        public EditStudentNameWindow(string currentName)
        {
            InitializeComponent();
            NameTextBox.Text = currentName;
            // Focus plus select-all means typing replaces the current name at once.
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is rejected and the dialog stays open. Setting DialogResult
            // works only when the window was opened with ShowDialog.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("من فضلك أدخل اسماً صالحاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            StudentName = NameTextBox.Text.Trim();
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
