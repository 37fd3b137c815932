/*
 * Lists the courses of the selected category for a student, one CourseItemViewModel per course,
 * sorted by Order. Choosing a category runs LoadCourses, which clears the list and shows any
 * cached copy at once. It then fetches from Firebase and replaces both the list and the cache when
 * the server returns at least one course. A repeat load of the category already shown with courses
 * skips the clearing and only refreshes in the background. Every load is keyed by category id and
 * checks it against the current selection after its fetch.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;

namespace SyveRio.ViewModels
{
    public class StudentCoursesViewModel : BaseViewModel
    {
        private readonly FirebaseService _firebaseService;
        private readonly CacheService _cacheService;
        private KeyValuePair<string, string> _selectedCategory;
        private bool _isLoading;
        /// <summary>
        /// Category of the last full load. It is compared with the requested one to choose between
        /// a full reload and a silent refresh.
        /// </summary>
        private string? _lastLoadedCategoryId;
        private ObservableCollection<CourseItemViewModel> _courses = new ObservableCollection<CourseItemViewModel>();

        /// <summary>
        /// Shared category table; SelectedCategory holds one of its pairs, and that pair's Key is
        /// the id passed to the loaders.
        /// </summary>
        public Dictionary<string, string> Categories => AppConstants.Categories;

        public KeyValuePair<string, string> SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (SetProperty(ref _selectedCategory, value))
                {
                    // A default KeyValuePair has a null Key, so clearing the selection starts no
                    // load.
                    if (!string.IsNullOrEmpty(value.Key))
                    {
                        // Not awaited; a new category can be selected while a previous load is
                        // still running, and a load whose category is no longer selected drops
                        // its result.
                        _ = LoadCourses(value.Key);
                    }
                }
            }
        }

        public ObservableCollection<CourseItemViewModel> Courses
        {
            get => _courses;
            set => SetProperty(ref _courses, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public StudentCoursesViewModel()
        {
            _firebaseService = FirebaseService.Instance;
            _cacheService = new CacheService();
            
            // Set default selected category
            SelectedCategory = Categories.First();
        }

        private async System.Threading.Tasks.Task LoadCourses(string categoryId)
        {
            // Example: after the selection is cleared to the default pair, which starts no load,
            // and category A is picked again, A is still the last loaded id and its courses are
            // still listed, so only a background refresh runs.
            if (_lastLoadedCategoryId == categoryId && Courses.Count > 0)
            {
                _ = LoadCoursesSilent(categoryId);
                return;
            }

            IsLoading = true;
            // Recorded before the await so that a later selection of the same category sees it.
            _lastLoadedCategoryId = categoryId;

            // Each item's event subscriptions are released before the items are dropped from the
            // list.
            foreach (var course in Courses)
            {
                course.UnsubscribeEvents();
            }
            Courses.Clear();

            // 1. Try to load from cache first for fast switching
            var cachedData = _cacheService.GetCachedData("courses_" + categoryId);
            // A cache miss leaves the list empty until the server answers; a corrupt entry is
            // logged and also leaves it empty.
            if (cachedData != null)
            {
                try
                {
                    var cachedCourses = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CourseModel>>(cachedData);
                    if (cachedCourses != null)
                    {
                        UpdateCoursesList(cachedCourses);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Error parsing cached courses: " + ex.Message);
                }
            }

            // 2. Refresh data from Firebase and update UI if successful
            try
            {
                var courses = await _firebaseService.GetCoursesByCategory(categoryId);
                if (SelectedCategory.Key != categoryId) return;
                // A null or empty server result keeps whatever the cache showed and leaves the
                // cache entry unchanged.
                if (courses != null && courses.Count > 0)
                {
                    UpdateCoursesList(courses);
                    // Cache for offline/quick load later
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(courses);
                    _cacheService.CacheData("courses_" + categoryId, json);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error loading online courses: " + ex.Message);
            }
            finally
            {
                // Only the load for the still-selected category clears the indicator, so an older
                // load finishing late does not hide the indicator of the newer one.
                if (SelectedCategory.Key == categoryId) IsLoading = false;
            }
        }

        /// <summary>
        /// Performs the same server fetch and stale-selection check as LoadCourses, but does not
        /// clear the list or touch IsLoading, so the current items stay visible until the new list
        /// replaces them.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCoursesSilent(string categoryId)
        {
            try
            {
                var courses = await _firebaseService.GetCoursesByCategory(categoryId);
                if (SelectedCategory.Key != categoryId) return;
                if (courses != null && courses.Count > 0)
                {
                    UpdateCoursesList(courses);
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(courses);
                    _cacheService.CacheData("courses_" + categoryId, json);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error loading online courses silently: " + ex.Message);
            }
        }

        private void UpdateCoursesList(List<CourseModel> list)
        {
            // Invoke runs the rebuild on the UI thread, where the bound collection lives, and
            // returns only after the list has been replaced.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var course in Courses)
                {
                    course.UnsubscribeEvents();
                }
                Courses.Clear();
                // Sorted ascending by Order; courses with equal Order keep their input order
                // because OrderBy is stable.
                foreach (var course in list.OrderBy(c => c.Order))
                {
                    Courses.Add(new CourseItemViewModel(course));
                }
            });
        }
    }
}
