/*
 * Backs an admin screen that lists students. It loads them from FirebaseService into a static
 * cache shared by every instance, keeps the full list in _allStudentsList, and rebuilds the bound
 * Students collection from it through ApplyFilterAndSearch whenever the filter, the search text or
 * the data changes. Each edit command first shows a dialog or confirmation and writes the change
 * to Firebase. It then patches the matching cached entry by Uid and reapplies the filter, so the
 * screen shows the change without a reload. Counts come from the full list, not the filtered view,
 * and export writes the full list to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyveRio.Models;
using SyveRio.Services;
using SyveRio.Helpers;
using SyveRio.Views;
using Microsoft.Win32;

namespace SyveRio.ViewModels
{
    public class AdminStudentsViewModel : BaseViewModel
    {
        /// <summary>
        /// Static, so it outlives this view model: a new instance created when the page is opened
        /// again reuses the students fetched earlier instead of calling Firebase, and only
        /// RefreshCommand bypasses it.
        /// </summary>
        private static List<UserModel>? _cachedStudents;
        /// <summary>
        /// After a load this is the same list object as _cachedStudents, so edits the commands make
        /// to its entries also change the static cache.
        /// </summary>
        private List<UserModel> _allStudentsList = new List<UserModel>();

        /// <summary>
        /// Holds only the filtered, sorted subset shown in the grid; it is cleared and refilled
        /// rather than replaced, so bindings to it stay attached.
        /// </summary>
        public ObservableCollection<UserModel> Students { get; } = new ObservableCollection<UserModel>();

        private string _searchQuery = string.Empty;
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // SetProperty returns false for an unchanged value, so setting the same text again
                // does not rebuild the list.
                if (SetProperty(ref _searchQuery, value))
                {
                    ApplyFilterAndSearch();
                }
            }
        }

        private string _selectedFilter = "all"; // all, subscribed, unsubscribed
        /// <summary>
        /// Any value other than subscribed or unsubscribed shows every student, because
        /// ApplyFilterAndSearch checks only those two.
        /// </summary>
        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                if (SetProperty(ref _selectedFilter, value))
                {
                    ApplyFilterAndSearch();
                }
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        private int _subscribedCount;
        public int SubscribedCount
        {
            get => _subscribedCount;
            set => SetProperty(ref _subscribedCount, value);
        }

        private int _unsubscribedCount;
        public int UnsubscribedCount
        {
            get => _unsubscribedCount;
            set => SetProperty(ref _unsubscribedCount, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand ToggleSubscriptionCommand { get; }
        public ICommand ResetDeviceIdCommand { get; }
        public ICommand EditStudentNameCommand { get; }
        public ICommand ExportToExcelCommand { get; }

        public AdminStudentsViewModel()
        {
            // Passes forceRefresh so the button always refetches from Firebase and replaces the
            // static cache.
            RefreshCommand = new RelayCommand(async () => await LoadStudents(forceRefresh: true));
            ToggleSubscriptionCommand = new RelayCommand<UserModel>(async (u) => await ExecuteToggleSubscription(u));
            ResetDeviceIdCommand = new RelayCommand<UserModel>(async (u) => await ExecuteResetDeviceId(u));
            EditStudentNameCommand = new RelayCommand<UserModel>(async (u) => await ExecuteEditStudentName(u));
            ExportToExcelCommand = new RelayCommand(ExecuteExportToExcel);

            // Started without awaiting because a constructor cannot await; LoadStudents catches
            // its own exceptions and sets IsLoading while the fetch is pending.
            _ = LoadStudents();
        }

        /// <summary>
        /// Takes students from the static cache unless the cache has never been filled or
        /// forceRefresh is set, then derives the three counters and rebuilds the visible list. A
        /// null result from GetAllStudents becomes an empty list, so the counters show zero instead
        /// of failing.
        /// </summary>
        private async Task LoadStudents(bool forceRefresh = false)
        {
            IsLoading = true;
            try
            {
                // Check cache first on page load
                if (_cachedStudents != null && !forceRefresh)
                {
                    _allStudentsList = _cachedStudents;
                }
                else
                {
                    _cachedStudents = await FirebaseService.Instance.GetAllStudents() ?? new List<UserModel>();
                    _allStudentsList = _cachedStudents;
                }

                TotalCount = _allStudentsList.Count;
                SubscribedCount = _allStudentsList.Count(s => s.IsSubscribed);
                // Derived by subtraction: with 40 students of whom 25 are subscribed, TotalCount
                // 40 minus SubscribedCount 25 gives UnsubscribedCount 15.
                UnsubscribedCount = TotalCount - SubscribedCount;

                ApplyFilterAndSearch();
            }
            catch (Exception ex)
            {
                // If the fetch throws, neither list is reassigned, so the previous students stay
                // on screen behind the error message.
                MessageBox.Show($"خطأ أثناء تحميل الطلاب: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds Students in three stages: a status filter, then a case-insensitive search on
        /// name and email plus a plain substring match on phone, then a newest-first sort by
        /// CreatedAt. The Where clauses are lazy, so none of them runs until ToList.
        /// </summary>
        private void ApplyFilterAndSearch()
        {
            Students.Clear();

            IEnumerable<UserModel> filtered = _allStudentsList;

            // Filter by status
            if (SelectedFilter == "subscribed")
            {
                filtered = filtered.Where(s => s.IsSubscribed);
            }
            else if (SelectedFilter == "unsubscribed")
            {
                filtered = filtered.Where(s => !s.IsSubscribed);
            }

            // Filter by search query
            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // The query is trimmed and lowered once, and each name and email is lowered as
                // well, so 'Ahmad' matches 'ahm'. Phone numbers are compared without lowering.
                string query = SearchQuery.Trim().ToLower();
                filtered = filtered.Where(s => 
                    (s.Name != null && s.Name.ToLower().Contains(query)) ||
                    (s.Email != null && s.Email.ToLower().Contains(query)) ||
                    (s.Phone != null && s.Phone.Contains(query))
                );
            }

            // Students without CreatedAt sort as DateTime.MinValue, so they end up at the bottom.
            var sortedList = filtered.OrderByDescending(s => s.CreatedAt ?? DateTime.MinValue).ToList();
            int total = sortedList.Count;
            for (int i = 0; i < total; i++)
            {
                // RowNumber counts down so the oldest visible row gets 1: with 3 matches, the
                // newest gets 3, then 2, then 1. It is written onto the shared UserModel objects,
                // so it changes with every filter.
                sortedList[i].RowNumber = total - i;
                Students.Add(sortedList[i]);
            }
        }

        /// <summary>
        /// Opens the subscription dialog with the student's current state. On OK it saves the
        /// chosen status and categories to Firebase, and only after that call succeeds does it
        /// update the local entry, recount and refresh the grid. Cancelling the dialog changes
        /// nothing.
        /// </summary>
        private async Task ExecuteToggleSubscription(UserModel? user)
        {
            if (user == null) return;

            var dialog = new StudentSubscriptionWindow(user.Name, user.IsSubscribed, user.SubscribedCategories);
            dialog.Owner = Application.Current.MainWindow;
            
            if (dialog.ShowDialog() == true)
            {
                IsLoading = true;
                try
                {
                    bool newSubState = dialog.IsSubscribed;
                    var newCategories = dialog.SelectedCategories;

                    await FirebaseService.Instance.UpdateUserSubscription(user.Uid, newSubState, newCategories);

                    // Update local cache instance
                    var cached = _allStudentsList.FirstOrDefault(s => s.Uid == user.Uid);
                    // Matched by Uid in the full list; if no entry matches, the Firebase write
                    // still stands and only the local view stays as it was.
                    if (cached != null)
                    {
                        cached.IsSubscribed = newSubState;
                        cached.SubscribedCategories = newCategories;
                    }

                    // Recalculate counts
                    SubscribedCount = _allStudentsList.Count(s => s.IsSubscribed);
                    // TotalCount is reused because toggling a subscription neither adds nor
                    // removes students.
                    UnsubscribedCount = TotalCount - SubscribedCount;

                    ApplyFilterAndSearch();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"فشل في تعديل الاشتراك: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Does nothing for students without a DeviceId. Otherwise it asks for confirmation, clears
        /// the bound device in Firebase, and blanks DeviceId locally so the grid and the export
        /// show no device.
        /// </summary>
        private async Task ExecuteResetDeviceId(UserModel? user)
        {
            if (user == null) return;

            if (string.IsNullOrEmpty(user.DeviceId))
            {
                MessageBox.Show("هذا الطالب ليس لديه جهاز مربوط حالياً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"هل أنت متأكد من فك قفل الجهاز للطالب '{user.Name}'؟ سيتيح له هذا الدخول من أي جهاز جديد.", "تأكيد فك القفل", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                IsLoading = true;
                try
                {
                    await FirebaseService.Instance.ResetUserDeviceId(user.Uid);

                    // Update local cache
                    var cached = _allStudentsList.FirstOrDefault(s => s.Uid == user.Uid);
                    if (cached != null)
                    {
                        // An empty string works here because the check above and the export both
                        // test for a missing device with IsNullOrEmpty.
                        cached.DeviceId = "";
                    }

                    ApplyFilterAndSearch();

                    MessageBox.Show("تم فك قفل الجهاز بنجاح ✅", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"فشل فك قفل الجهاز: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Shows the name editor and writes the new name to the "name" field in Firebase. An
        /// unchanged name returns early, with no write and no loading state.
        /// </summary>
        private async Task ExecuteEditStudentName(UserModel? user)
        {
            if (user == null) return;

            var dialog = new EditStudentNameWindow(user.Name);
            dialog.Owner = Application.Current.MainWindow;
            
            if (dialog.ShowDialog() == true)
            {
                string newName = dialog.StudentName;
                // The comparison is exact and case-sensitive, so a change in letter case or
                // spacing alone still counts as an edit.
                if (newName == user.Name) return;

                IsLoading = true;
                try
                {
                    await FirebaseService.Instance.UpdateUserField(user.Uid, "name", newName);

                    // Update local cache
                    var cached = _allStudentsList.FirstOrDefault(s => s.Uid == user.Uid);
                    if (cached != null)
                    {
                        cached.Name = newName;
                    }

                    // Reapplied because the renamed student may now match the current search, or
                    // stop matching it.
                    ApplyFilterAndSearch();

                    MessageBox.Show("تم تعديل اسم الطالب بنجاح ✅", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"فشل في تعديل الاسم: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Exports every loaded student as one CSV row each, sorted by name, regardless of the
        /// current filter and search.
        /// </summary>
        private void ExecuteExportToExcel()
        {
            if (_allStudentsList.Count == 0)
            {
                MessageBox.Show("لا يوجد بيانات لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested file name includes today's date in yyyy-MM-dd form.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "ملفات Excel (*.csv)|*.csv",
                FileName = $"طلاب_الريادة_{DateTime.Now:yyyy-MM-dd}.csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var sb = new System.Text.StringBuilder();
                    // Header row
                    sb.AppendLine("الاسم بالكامل,البريد الإلكتروني,رقم الهاتف,حالة الاشتراك,معرف الجهاز المربوط,تاريخ التسجيل");

                    // Sorted by name for the file, independently of the grid's newest-first order.
                    foreach (var s in _allStudentsList.OrderBy(s => s.Name))
                    {
                        string subStatus = s.IsSubscribed ? "مشترك" : "غير مشترك";
                        string deviceStatus = string.IsNullOrEmpty(s.DeviceId) ? "غير مربوط" : s.DeviceId;
                        string createdDate = s.CreatedAt?.ToString("yyyy-MM-dd HH:mm") ?? "غير محدد";
                        
                        // Escape commas inside names/etc
                        string name = (s.Name ?? "").Replace(",", " ");
                        string email = (s.Email ?? "").Replace(",", " ");
                        string phone = (s.Phone ?? "").Replace(",", " ");

                        // Field order must match the six header columns written above.
                        sb.AppendLine($"{name},{email},{phone},{subStatus},{deviceStatus},{createdDate}");
                    }

                    var encoding = new System.Text.UTF8Encoding(true); // true = UTF-8 with BOM for Excel to recognize Arabic
                    // WriteAllText overwrites any existing file at the chosen path.
                    System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), encoding);

                    MessageBox.Show("تم تصدير البيانات بنجاح في ملف CSV متوافق مع إكسيل! ✅", "تصدير البيانات", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"فشل في تصدير البيانات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
