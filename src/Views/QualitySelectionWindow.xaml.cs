/*
 * Fills a modal list with the given qualities and prompt text, and reports the user's pick through
 * SelectedQuality and DialogResult.
 */
using System.Collections.Generic;
using System.Windows;
using SyveRio.Models;

namespace SyveRio.Views
{
    /// <summary>
    /// Asks which quality version of a lesson to play or download; the first is preselected.
    /// </summary>
    public partial class QualitySelectionWindow : Window
    {
        /// <summary>
        /// Stays null after Cancel, after closing the window, or after OK with nothing selected.
        /// </summary>
        public VideoQuality? SelectedQuality { get; private set; }

        public QualitySelectionWindow(List<VideoQuality> qualities, string prompt)
        {
            InitializeComponent();
            PromptTextBlock.Text = prompt;
            QualitiesListBox.ItemsSource = qualities;
            // With an empty list nothing is selected, so OK then closes with false.
            QualitiesListBox.SelectedIndex = qualities.Count > 0 ? 0 : -1;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedQuality = QualitiesListBox.SelectedItem as VideoQuality;
            // Setting DialogResult closes the dialog; it is true only when an item was selected.
            DialogResult = SelectedQuality != null;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
