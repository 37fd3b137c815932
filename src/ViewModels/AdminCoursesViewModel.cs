/*
 * Drives an admin screen for listing, adding, editing and deleting the video courses of one
 * category at a time. Choosing a category, including the first one picked in the constructor,
 * reloads Courses from FirebaseService. Selecting or editing a course copies it into the bound
 * form fields and the editable Qualities rows, while adding resets them. Saving validates the form
 * and turns the rows into VideoQuality records, whose first entry also supplies the course's
 * top-level HLS and MP4 links; it then writes the course and reloads the list. IsAdding and
 * IsEditing mark the form mode, and IsLoading, ErrorMessage and SuccessMessage report progress to
 * the view.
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
    public class AdminCoursesViewModel : BaseViewModel
    {
        private string _id = string.Empty;
        private string _title = string.Empty;
        private string _description = string.Empty;
        private string _hlsUrl = string.Empty;
        private string _mp4Url = string.Empty;
        private string _thumbnailUrl = string.Empty;
        private bool _isFree;
        private bool _canDownload = true;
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
                // The reload starts only when SetProperty reports a change and the key is
                // non-empty. It is not awaited, so the setter returns at once and LoadCourses
                // handles its own errors.
                if (SetProperty(ref _selectedCategory, value) && !string.IsNullOrEmpty(value.Key))
                {
                    _ = LoadCourses();
                }
            }
        }

        public ObservableCollection<CourseModel> Courses { get; } = new();

        private CourseModel? _selectedCourse;
        public CourseModel? SelectedCourse
        {
            get => _selectedCourse;
            set
            {
                // Selecting a row only fills the form and leaves IsEditing and IsAdding unchanged,
                // unlike EditCourseCommand, which also switches to edit mode.
                if (SetProperty(ref _selectedCourse, value) && value != null)
                {
                    FillForm(value);
                }
            }
        }

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        public string HlsUrl { get => _hlsUrl; set => SetProperty(ref _hlsUrl, value); }
        public string Mp4Url { get => _mp4Url; set => SetProperty(ref _mp4Url, value); }
        public string ThumbnailUrl { get => _thumbnailUrl; set => SetProperty(ref _thumbnailUrl, value); }
        public bool IsFree { get => _isFree; set => SetProperty(ref _isFree, value); }
        public bool CanDownload { get => _canDownload; set => SetProperty(ref _canDownload, value); }
        public int Order { get => _order; set => SetProperty(ref _order, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
        public bool IsAdding { get => _isAdding; set => SetProperty(ref _isAdding, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

        public System.Windows.Input.ICommand RefreshCommand { get; }
        public System.Windows.Input.ICommand AddCourseCommand { get; }
        public System.Windows.Input.ICommand EditCourseCommand { get; }
        public System.Windows.Input.ICommand SaveCourseCommand { get; }
        public System.Windows.Input.ICommand DeleteCourseCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        public System.Windows.Input.ICommand AddQualityCommand { get; }
        public System.Windows.Input.ICommand RemoveQualityCommand { get; }
        /// <summary>
        /// These are the per-quality link rows shown in the form. ExecuteSaveCourse converts them
        /// in order, so the first row decides the course's main HLS and MP4 links.
        /// </summary>
        public ObservableCollection<VideoQualityInputItem> Qualities { get; } = new();

        public AdminCoursesViewModel()
        {
            RefreshCommand = new RelayCommand(async () => await LoadCourses());
            AddCourseCommand = new RelayCommand(ExecuteAddCourse);
            EditCourseCommand = new RelayCommand<CourseModel>(ExecuteEditCourse);
            SaveCourseCommand = new RelayCommand(async () => await ExecuteSaveCourse());
            DeleteCourseCommand = new RelayCommand<CourseModel>(async (c) => await ExecuteDeleteCourse(c));
            CancelCommand = new RelayCommand(ExecuteCancel);
            AddQualityCommand = new RelayCommand(ExecuteAddQuality);
            RemoveQualityCommand = new RelayCommand<VideoQualityInputItem>(ExecuteRemoveQuality);

            // Assigning the first category goes through the SelectedCategory setter, which starts
            // the first course load. With an empty Categories dictionary nothing loads until a
            // category is chosen.
            if (Categories.Count > 0)
            {
                SelectedCategory = Categories.First();
            }
        }

        private void ExecuteAddQuality()
        {
            Qualities.Add(new VideoQualityInputItem { QualityName = "1080p", HlsUrl = "", Mp4Url = "" });
        }

        private void ExecuteRemoveQuality(VideoQualityInputItem? item)
        {
            if (item == null) return;
            // At least one row must remain. With rows [1080p, 720p], one removal succeeds and the
            // next attempt is refused with the message below.
            if (Qualities.Count <= 1)
            {
                ErrorMessage = "يجب توفر جودة واحدة للفيديو على الأقل.";
                return;
            }
            Qualities.Remove(item);
        }

        private async Task LoadCourses()
        {
            // The key is captured before the await so that the fetched result can be checked
            // against the selection once the fetch returns.
            string categoryId = SelectedCategory.Key;
            if (string.IsNullOrEmpty(categoryId)) return;

            IsLoading = true;
            try
            {
                var fetched = await FirebaseService.Instance.GetCoursesByCategory(categoryId);
                // Dropped when another category was selected meanwhile.
                if (categoryId != SelectedCategory.Key) return;
                Courses.Clear();
                // Courses are shown in ascending Order, whatever order the service returns them
                // in.
                foreach (var c in fetched.OrderBy(c => c.Order))
                {
                    Courses.Add(c);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في جلب الكورسات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // When the selection changed during the fetch, IsLoading stays set and the newer
                // load for that category clears it.
                if (categoryId == SelectedCategory.Key) IsLoading = false;
            }
        }

        private void FillForm(CourseModel course)
        {
            Id = course.Id;
            Title = course.Title;
            Description = course.Description;
            HlsUrl = course.HlsUrl;
            Mp4Url = course.Mp4Url;
            ThumbnailUrl = course.ThumbnailUrl;
            IsFree = course.IsFree;
            CanDownload = course.CanDownload;
            Order = course.Order;
            IsActive = course.IsActive;
            
            // The rows are rebuilt as new input items holding copies of the names and links, so
            // editing them in the form does not alter the course objects held in Courses before a
            // save.
            Qualities.Clear();
            var effectiveQualities = course.GetEffectiveQualities();
            if (effectiveQualities != null && effectiveQualities.Count > 0)
            {
                foreach (var q in effectiveQualities)
                {
                    Qualities.Add(new VideoQualityInputItem
                    {
                        QualityName = q.QualityName,
                        HlsUrl = q.HlsUrl,
                        Mp4Url = q.Mp4Url
                    });
                }
            }
            else
            {
                // This is the fallback for a course without quality entries: a single 1080p row
                // built from the top-level links. Those links were copied into HlsUrl and Mp4Url
                // just above, so this step must stay after those assignments.
                Qualities.Add(new VideoQualityInputItem { QualityName = "1080p", HlsUrl = HlsUrl, Mp4Url = Mp4Url });
            }
            
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ClearForm()
        {
            Id = string.Empty;
            Title = string.Empty;
            Description = string.Empty;
            HlsUrl = string.Empty;
            Mp4Url = string.Empty;
            ThumbnailUrl = string.Empty;
            IsFree = false;
            CanDownload = true;
            // A new course defaults to the position after the loaded list; with three courses
            // loaded, Order becomes 4.
            Order = Courses.Count + 1;
            IsActive = true;
            
            Qualities.Clear();
            Qualities.Add(new VideoQualityInputItem { QualityName = "1080p", HlsUrl = "", Mp4Url = "" });
            
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        private void ExecuteAddCourse()
        {
            ClearForm();
            IsAdding = true;
            IsEditing = false;
        }

        private void ExecuteEditCourse(CourseModel? course)
        {
            if (course == null) return;
            FillForm(course);
            IsEditing = true;
            IsAdding = false;
        }

        private void ExecuteCancel()
        {
            IsAdding = false;
            IsEditing = false;
            ClearForm();
        }

        private async Task ExecuteSaveCourse()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Validation runs before IsLoading is set, so an early return never leaves the view in
            // a busy state.
            if (string.IsNullOrWhiteSpace(Title))
            {
                ErrorMessage = "عنوان الكورس مطلوب.";
                return;
            }
            if (Qualities.Count == 0)
            {
                ErrorMessage = "يجب إضافة جودة واحدة للفيديو على الأقل.";
                return;
            }

            var qualitiesList = new List<VideoQuality>();
            foreach (var q in Qualities)
            {
                // A blank quality name is replaced by a fallback label, and other names are
                // trimmed.
                string qName = string.IsNullOrWhiteSpace(q.QualityName) ? "الافتراضية" : q.QualityName.Trim();
                string hls = q.HlsUrl?.Trim() ?? string.Empty;
                string mp4 = q.Mp4Url?.Trim() ?? string.Empty;
                
                // A row with neither link aborts the whole save and names that quality, so nothing
                // is written even if earlier rows were valid.
                if (string.IsNullOrWhiteSpace(hls) && string.IsNullOrWhiteSpace(mp4))
                {
                    ErrorMessage = $"يرجى إدخال رابط HLS أو MP4 للجودة '{qName}'.";
                    return;
                }
                
                qualitiesList.Add(new VideoQuality
                {
                    QualityName = qName,
                    HlsUrl = hls,
                    Mp4Url = mp4
                });
            }

            // First() cannot fail here, because an empty Qualities list is rejected above and
            // every row is either added or ends the method. For example, rows [1080p: HLS A, MP4
            // empty] and [720p: MP4 B] give the course HLS A and an empty MP4.
            string mainHls = qualitiesList.First().HlsUrl;
            string mainMp4 = qualitiesList.First().Mp4Url;

            IsLoading = true;
            try
            {
                // Id is empty when adding, and CategoryId comes from the category selected at save
                // time, not from the category the course was loaded from.
                var course = new CourseModel
                {
                    Id = Id,
                    Title = Title,
                    Description = Description,
                    CategoryId = SelectedCategory.Key,
                    HlsUrl = mainHls,
                    Mp4Url = mainMp4,
                    ThumbnailUrl = ThumbnailUrl,
                    IsFree = IsFree,
                    CanDownload = CanDownload,
                    Order = Order,
                    IsActive = IsActive,
                    Qualities = qualitiesList
                };

                bool success = await FirebaseService.Instance.SaveCourse(course);
                if (success)
                {
                    SuccessMessage = "تم حفظ الكورس بنجاح ✅";
                    IsAdding = false;
                    IsEditing = false;
                    // The list reloads while IsLoading is still true, and the finally block below
                    // clears the flag afterwards.
                    await LoadCourses();
                }
                else
                {
                    // A false result from the service and a thrown exception are reported
                    // separately; only the exception path includes the error text.
                    ErrorMessage = "فشل في حفظ الكورس، يرجى التحقق من الاتصال.";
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

        private async Task ExecuteDeleteCourse(CourseModel? course)
        {
            if (course == null) return;

            // Deletion goes ahead only on Yes; choosing No or closing the dialog leaves everything
            // unchanged.
            var result = MessageBox.Show(
                $"⚠️ هل أنت متأكد تماماً من حذف الكورس '{course.Title}'؟ سيتم إزالته بالكامل من قواعد البيانات.",
                "تأكيد حذف الكورس",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                IsLoading = true;
                try
                {
                    // The course is deleted by Id alone, and the list then reloads so the removed
                    // row disappears.
                    bool success = await FirebaseService.Instance.DeleteCourse(course.Id);
                    if (success)
                    {
                        MessageBox.Show("تم حذف الكورس بنجاح ✅", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        await LoadCourses();
                    }
                    else
                    {
                        MessageBox.Show("فشل في حذف الكورس.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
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

    /// <summary>
    /// A bindable row for one video quality, holding a name and its two links as change-notifying
    /// properties. ExecuteSaveCourse trims these values and turns each row into a VideoQuality
    /// record.
    /// </summary>
    public class VideoQualityInputItem : BaseViewModel
    {
        /// <summary>
        /// The default name matches the 1080p label used for the rows that AdminCoursesViewModel
        /// creates.
        /// </summary>
        private string _qualityName = "1080p";
        private string _hlsUrl = string.Empty;
        private string _mp4Url = string.Empty;

        public string QualityName
        {
            get => _qualityName;
            set => SetProperty(ref _qualityName, value);
        }

        public string HlsUrl
        {
            get => _hlsUrl;
            set => SetProperty(ref _hlsUrl, value);
        }

        public string Mp4Url
        {
            get => _mp4Url;
            set => SetProperty(ref _mp4Url, value);
        }
    }
}
