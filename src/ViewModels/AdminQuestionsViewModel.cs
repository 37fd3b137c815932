/*
 * Drives an admin screen that lists the exams of one category and edits them through a single
 * shared form. Choosing a category in SelectedCategory starts LoadQuestions, which fetches that
 * category's exams from FirebaseService, sorts them by Order and refills Questions. The form
 * fields Id, Title, FormUrl, Order and IsActive are either filled from a chosen question or
 * cleared for a new one, and IsAdding and IsEditing record which mode the form is in. Save and
 * delete go through the same service and then reload the list so it shows the stored state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;

namespace SyveRio.ViewModels
{
    public class AdminQuestionsViewModel : BaseViewModel
    {
        // الأقسام
        public Dictionary<string, string> Categories => AppConstants.Categories;

        /// <summary>
        /// Key is the category id passed to the service; a default pair has a null Key, which both
        /// the setter and LoadQuestions treat as no category.
        /// </summary>
        private KeyValuePair<string, string> _selectedCategory;
        public KeyValuePair<string, string> SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (SetProperty(ref _selectedCategory, value) && !string.IsNullOrEmpty(value.Key))
                {
                    // Fired without awaiting so the setter returns at once, and run only when
                    // SetProperty returns true and the key is non-empty; LoadQuestions reports its
                    // own errors in a dialog.
                    _ = LoadQuestions();
                }
            }
        }

        // قائمة الامتحانات
        public ObservableCollection<QuestionModel> Questions { get; } = new ObservableCollection<QuestionModel>();

        private QuestionModel? _selectedQuestion;
        public QuestionModel? SelectedQuestion
        {
            get => _selectedQuestion;
            set
            {
                if (SetProperty(ref _selectedQuestion, value) && value != null)
                {
                    // Picking a row fills the form but leaves IsEditing and IsAdding unchanged,
                    // and setting the selection to null leaves the form as it was.
                    FillForm(value);
                }
            }
        }

        // حقول النموذج (Form Fields)
        private string _id = string.Empty;
        public string Id { get => _id; set => SetProperty(ref _id, value); }

        private string _title = string.Empty;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        private string _formUrl = string.Empty;
        public string FormUrl { get => _formUrl; set => SetProperty(ref _formUrl, value); }

        private int _order = 0;
        public int Order { get => _order; set => SetProperty(ref _order, value); }

        private bool _isActive = true;
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        // حالات الواجهة UI States
        private bool _isEditing = false;
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

        private bool _isAdding = false;
        public bool IsAdding { get => _isAdding; set => SetProperty(ref _isAdding, value); }

        private bool _isLoading = false;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        private string _errorMessage = string.Empty;
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        private string _successMessage = string.Empty;
        public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

        // الأوامر Commands
        public ICommand RefreshCommand { get; }
        public ICommand AddQuestionCommand { get; }
        public ICommand EditQuestionCommand { get; }
        public ICommand SaveQuestionCommand { get; }
        public ICommand DeleteQuestionCommand { get; }
        public ICommand CancelCommand { get; }

        public AdminQuestionsViewModel()
        {
            RefreshCommand = new RelayCommand(async () => await LoadQuestions());
            AddQuestionCommand = new RelayCommand(ExecuteAddQuestion);
            EditQuestionCommand = new RelayCommand<QuestionModel>(ExecuteEditQuestion);
            SaveQuestionCommand = new RelayCommand(async () => await ExecuteSaveQuestion());
            DeleteQuestionCommand = new RelayCommand<QuestionModel>(async (q) => await ExecuteDeleteQuestion(q));
            CancelCommand = new RelayCommand(ExecuteCancel);

            if (Categories.Count > 0)
            {
                // Assigning through the property rather than the field is what starts the first
                // load.
                SelectedCategory = Categories.First();
            }
        }

        private async Task LoadQuestions()
        {
            // The id is captured before the await so the result can be matched to the category it
            // was requested for; if the user switches category meanwhile, this load's data is
            // discarded and the newer load fills the list.
            string categoryId = SelectedCategory.Key;
            if (string.IsNullOrEmpty(categoryId)) return;

            IsLoading = true;
            try
            {
                var data = await FirebaseService.Instance.GetQuestionsByCategory(categoryId);
                // Dropped when another category was selected meanwhile.
                if (categoryId != SelectedCategory.Key) return;
                Questions.Clear();
                // Sorted ascending by Order before insertion, so stored orders 3, 1, 2 appear as
                // 1, 2, 3.
                foreach (var q in data.OrderBy(x => x.Order))
                {
                    Questions.Add(q);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ في جلب الامتحانات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the load for the current category clears IsLoading, so an older load that
                // finishes late does not end the loading state of the newer one.
                if (categoryId == SelectedCategory.Key) IsLoading = false;
            }
        }

        private void FillForm(QuestionModel q)
        {
            Id = q.Id;
            Title = q.Title;
            FormUrl = q.FormUrl;
            Order = q.Order;
            IsActive = q.IsActive;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ClearForm()
        {
            Id = string.Empty;
            Title = string.Empty;
            FormUrl = string.Empty;
            // Proposes the position after the listed exams: with 4 questions loaded, a new exam
            // starts with Order 5.
            Order = Questions.Count + 1;
            IsActive = true;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ExecuteAddQuestion()
        {
            ClearForm();
            IsAdding = true;
            IsEditing = false;
        }

        private void ExecuteEditQuestion(QuestionModel q)
        {
            if (q == null) return;
            FillForm(q);
            IsEditing = true;
            IsAdding = false;
        }

        private void ExecuteCancel()
        {
            IsAdding = false;
            IsEditing = false;
            ClearForm();
        }

        private async Task ExecuteSaveQuestion()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Checks run in order and stop at the first failure, so only one message shows at a
            // time, and whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(Title))
            {
                ErrorMessage = "عنوان الامتحان مطلوب.";
                return;
            }

            if (string.IsNullOrWhiteSpace(FormUrl))
            {
                ErrorMessage = "رابط نموذج جوجل فورم مطلوب.";
                return;
            }

            IsLoading = true;
            try
            {
                // CategoryId comes from the current category selection, not from the question that
                // was edited, and Id is empty when the form was cleared by ExecuteAddQuestion.
                var q = new QuestionModel
                {
                    Id = Id,
                    Title = Title,
                    CategoryId = SelectedCategory.Key,
                    FormUrl = FormUrl,
                    Order = Order,
                    IsActive = IsActive
                };

                bool success = await FirebaseService.Instance.SaveQuestion(q);
                if (success)
                {
                    SuccessMessage = "تم حفظ الامتحان بنجاح ✅";
                    IsAdding = false;
                    IsEditing = false;
                    // LoadQuestions does not touch SuccessMessage, so the confirmation stays
                    // visible after the reload; the reload also sets IsLoading itself before the
                    // finally below clears it.
                    await LoadQuestions();
                }
                else
                {
                    ErrorMessage = "فشل في حفظ الامتحان، يرجى التحقق من الاتصال.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"حدث خطأ: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecuteDeleteQuestion(QuestionModel q)
        {
            if (q == null) return;

            var result = MessageBox.Show($"⚠️ هل أنت متأكد تماماً من حذف الامتحان '{q.Title}'؟ سيتم إزالته نهائياً.", 
                                         "تأكيد حذف الامتحان", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only a Yes answer goes on to delete.
            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            try
            {
                // Results and errors here are shown in dialogs rather than in ErrorMessage, unlike
                // saving.
                bool success = await FirebaseService.Instance.DeleteQuestion(q.Id);
                if (success)
                {
                    MessageBox.Show("تم حذف الامتحان بنجاح ✅", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadQuestions();
                }
                else
                {
                    MessageBox.Show("فشل في حذف الامتحان.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"حدث خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
