/*
 * Drives an admin screen for the PDF files of one category at a time. It follows the same flow as
 * the course screen, but each file has a single Drive link. Choosing a category, including the
 * first one picked in the constructor, reloads PdfFiles from FirebaseService sorted by Order.
 * Selecting or editing a file copies it into the bound form fields, and adding clears them and
 * proposes the next order number. Saving requires a title and a Drive link, writes the file under
 * the current category and reloads the list, while deleting asks for confirmation first.
 */
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SyveRio.ViewModels
{
    public class AdminPdfViewModel : BaseViewModel
    {
        private string _id = string.Empty;
        private string _title = string.Empty;
        private string _driveUrl = string.Empty;
        private int _order;
        private bool _isActive = true;
        private bool _isEditing;
        private bool _isAdding;
        private bool _isLoading;
        private string _errorMessage = string.Empty;
        private string _successMessage = string.Empty;

        public Dictionary<string, string> Categories => AppConstants.Categories;

        private KeyValuePair<string, string> _selectedCategory;
        public KeyValuePair<string, string> SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // The load starts only when SetProperty reports a change and the key is non-empty.
                // It is not awaited, so LoadPdfs reports its own errors through a message box.
                if (SetProperty(ref _selectedCategory, value) && !string.IsNullOrEmpty(value.Key))
                {
                    _ = LoadPdfs();
                }
            }
        }

        public ObservableCollection<PdfFileModel> PdfFiles { get; } = new();

        private PdfFileModel? _selectedPdf;
        public PdfFileModel? SelectedPdf
        {
            get => _selectedPdf;
            set
            {
                // Picking a row fills the form but leaves IsEditing and IsAdding unchanged;
                // EditPdfCommand also switches the form to edit mode.
                if (SetProperty(ref _selectedPdf, value) && value != null)
                {
                    FillForm(value);
                }
            }
        }

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string DriveUrl { get => _driveUrl; set => SetProperty(ref _driveUrl, value); }
        public int Order { get => _order; set => SetProperty(ref _order, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
        public bool IsAdding { get => _isAdding; set => SetProperty(ref _isAdding, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

        public System.Windows.Input.ICommand RefreshCommand { get; }
        public System.Windows.Input.ICommand AddPdfCommand { get; }
        public System.Windows.Input.ICommand EditPdfCommand { get; }
        public System.Windows.Input.ICommand SavePdfCommand { get; }
        public System.Windows.Input.ICommand DeletePdfCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        public AdminPdfViewModel()
        {
            RefreshCommand = new RelayCommand(async () => await LoadPdfs());
            AddPdfCommand = new RelayCommand(ExecuteAddPdf);
            EditPdfCommand = new RelayCommand<PdfFileModel>(ExecuteEditPdf);
            SavePdfCommand = new RelayCommand(async () => await ExecuteSavePdf());
            DeletePdfCommand = new RelayCommand<PdfFileModel>(async (p) => await ExecuteDeletePdf(p));
            CancelCommand = new RelayCommand(ExecuteCancel);

            // This assignment runs through the setter above and so triggers the first load; an
            // empty Categories dictionary leaves the list empty.
            if (Categories.Count > 0)
            {
                SelectedCategory = Categories.First();
            }
        }

        private async Task LoadPdfs()
        {
            // The key is captured before the await so the result can be compared with the
            // selection once the fetch completes.
            string categoryId = SelectedCategory.Key;
            if (string.IsNullOrEmpty(categoryId)) return;

            IsLoading = true;
            try
            {
                var fetched = await FirebaseService.Instance.GetPdfFilesByCategory(categoryId);
                // Dropped when another category was selected meanwhile.
                if (categoryId != SelectedCategory.Key) return;
                PdfFiles.Clear();
                // Files are listed by ascending Order, whatever order the service returns them in.
                foreach (var p in fetched.OrderBy(p => p.Order))
                {
                    PdfFiles.Add(p);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في جلب ملفات الـ PDF: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // If another category was chosen meanwhile, the load for that category owns
                // IsLoading and clears it.
                if (categoryId == SelectedCategory.Key) IsLoading = false;
            }
        }

        private void FillForm(PdfFileModel pdf)
        {
            Id = pdf.Id;
            Title = pdf.Title;
            DriveUrl = pdf.DriveUrl;
            Order = pdf.Order;
            IsActive = pdf.IsActive;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ClearForm()
        {
            Id = string.Empty;
            Title = string.Empty;
            DriveUrl = string.Empty;
            // A new file defaults to the position after the loaded list; with five files shown,
            // Order becomes 6.
            Order = PdfFiles.Count + 1;
            IsActive = true;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ExecuteAddPdf()
        {
            ClearForm();
            IsAdding = true;
            IsEditing = false;
        }

        private void ExecuteEditPdf(PdfFileModel? pdf)
        {
            if (pdf == null) return;
            FillForm(pdf);
            IsEditing = true;
            IsAdding = false;
        }

        private void ExecuteCancel()
        {
            IsAdding = false;
            IsEditing = false;
            ClearForm();
        }

        private async Task ExecuteSavePdf()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Both checks run before IsLoading is set, so a rejected form never shows a busy
            // state.
            if (string.IsNullOrWhiteSpace(Title))
            {
                ErrorMessage = "عنوان الملف مطلوب.";
                return;
            }
            if (string.IsNullOrWhiteSpace(DriveUrl))
            {
                ErrorMessage = "رابط جوجل درايف للملف مطلوب.";
                return;
            }

            IsLoading = true;
            try
            {
                // Id stays empty for a new file, and CategoryId is taken from the current
                // selection.
                var pdf = new PdfFileModel
                {
                    Id = Id,
                    Title = Title,
                    CategoryId = SelectedCategory.Key,
                    DriveUrl = DriveUrl,
                    Order = Order,
                    IsActive = IsActive
                };

                // A false result reports a connection problem, while an exception shows its own
                // message. The list reloads only after a successful save.
                bool success = await FirebaseService.Instance.SavePdfFile(pdf);
                if (success)
                {
                    SuccessMessage = "تم حفظ الملف بنجاح ✅";
                    IsAdding = false;
                    IsEditing = false;
                    await LoadPdfs();
                }
                else
                {
                    ErrorMessage = "فشل في حفظ الملف، يرجى التحقق من الاتصال.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "حدث خطأ: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecuteDeletePdf(PdfFileModel? pdf)
        {
            if (pdf == null) return;

            var result = MessageBox.Show(
                $"⚠️ هل أنت متأكد تماماً من حذف الملف '{pdf.Title}'؟ سيتم إزالته نهائياً.",
                "تأكيد حذف الملف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only a Yes answer deletes; No or closing the dialog does nothing.
            if (result == MessageBoxResult.Yes)
            {
                IsLoading = true;
                try
                {
                    // The file is deleted by Id, and the list is then reloaded to drop the removed
                    // row.
                    bool success = await FirebaseService.Instance.DeletePdfFile(pdf.Id);
                    if (success)
                    {
                        MessageBox.Show("تم حذف الملف بنجاح ✅", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        await LoadPdfs();
                    }
                    else
                    {
                        MessageBox.Show("فشل في حذف الملف.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("حدث خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }
    }
}
