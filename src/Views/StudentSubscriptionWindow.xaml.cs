/*
 * Dialog for editing a student's subscription, with four checkboxes mapped to fixed category keys.
 * Save returns the checked keys and sets IsSubscribed; an empty selection first asks whether to
 * deactivate. The Deactivate button clears everything after a confirmation. Callers should read
 * IsSubscribed and SelectedCategories only when ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Windows;

namespace SyveRio.Views
{
    public partial class StudentSubscriptionWindow : Window
    {
        public bool IsSubscribed { get; private set; }
        /// <summary>
        /// Save rebuilds this list in a fixed order: scientific_1, literary_1, scientific_2,
        /// literary_2, whatever the order of the input list.
        /// </summary>
        public List<string> SelectedCategories { get; private set; } = new List<string>();

        public StudentSubscriptionWindow(string studentName, bool isCurrentlySubscribed, List<string>? currentCategories)
        {
            InitializeComponent();
            StudentNameTextBlock.Text = "الطالب: " + studentName;

            // With null input the checkboxes keep their XAML state. Keys other than the four are
            // ignored here and dropped on the next save.
            if (currentCategories != null)
            {
                Scientific1CheckBox.IsChecked = currentCategories.Contains("scientific_1");
                Literary1CheckBox.IsChecked = currentCategories.Contains("literary_1");
                Scientific2CheckBox.IsChecked = currentCategories.Contains("scientific_2");
                Literary2CheckBox.IsChecked = currentCategories.Contains("literary_2");
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first stops a repeat Save, after a declined deactivation prompt, from
            // adding duplicates.
            SelectedCategories.Clear();
            // IsChecked is bool?, so comparing with true treats an indeterminate box as unchecked.
            if (Scientific1CheckBox.IsChecked == true) SelectedCategories.Add("scientific_1");
            if (Literary1CheckBox.IsChecked == true) SelectedCategories.Add("literary_1");
            if (Scientific2CheckBox.IsChecked == true) SelectedCategories.Add("scientific_2");
            if (Literary2CheckBox.IsChecked == true) SelectedCategories.Add("literary_2");

            if (SelectedCategories.Count == 0)
            {
                var result = MessageBox.Show("لم تقم باختيار أي فصل دراسي. هل ترغب في إلغاء تفعيل الاشتراك بالكامل؟", "تنبيه", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    IsSubscribed = false;
                    DialogResult = true;
                    Close();
                }
                // Answering No returns here with the list empty and DialogResult unset, so the
                // dialog stays open for another choice.
                return;
            }

            IsSubscribed = true;
            DialogResult = true;
            Close();
        }

        private void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("هل أنت متأكد من إلغاء تفعيل اشتراك هذا الطالب بالكامل؟", "تأكيد إلغاء الاشتراك", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // The list is cleared so the caller sees no categories together with IsSubscribed
                // false.
                SelectedCategories.Clear();
                IsSubscribed = false;
                DialogResult = true;
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
