/*
 * Backs a student view that lists the PDF files and question forms of one selected category, with
 * commands that open each item, or a chat link, through the shell. Changing SelectedCategory runs
 * LoadData. LoadData first checks the current user's access in CheckSubscription, then fills
 * PdfFiles and Questions from CacheService entries keyed by the category id, and then replaces
 * them with FirebaseService results and rewrites the cache. App settings load separately, cache
 * first and then server, and supply the chat number. Load errors are written to the console, while
 * failures to open something show a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;
using Newtonsoft.Json;

namespace SyveRio.ViewModels
{
    public class StudentFilesViewModel : BaseViewModel
    {
        private readonly CacheService _cacheService;
        /// <summary>
        /// StudentHomeViewModel uses the same key string for its cached settings.
        /// </summary>
        private const string SettingsCacheKey = "app_settings";

        private AppSettingsModel _settings = new AppSettingsModel();

        public AppSettingsModel Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        /// <summary>
        /// Only the key is used here: as the category id for server requests, access checks and
        /// cache keys.
        /// </summary>
        public Dictionary<string, string> Categories => AppConstants.Categories;

        private KeyValuePair<string, string> _selectedCategory;

        public KeyValuePair<string, string> SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // SetProperty's result gates the reload, so assigning the already selected pair
                // again does not fetch anything.
                if (SetProperty(ref _selectedCategory, value))
                {
                    // Each category change starts a new load without cancelling the previous one;
                    // a load whose category is no longer selected drops its results.
                    _ = LoadData();
                }
            }
        }

        /// <summary>
        /// Both lists are replaced wholesale, never merged: the cached copy is shown first and the
        /// server copy then replaces it.
        /// </summary>
        public ObservableCollection<PdfFileModel> PdfFiles { get; } = new ObservableCollection<PdfFileModel>();
        public ObservableCollection<QuestionModel> Questions { get; } = new ObservableCollection<QuestionModel>();

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Set by CheckSubscription at the start of every LoadData; while it is true, both lists
        /// are emptied and nothing is fetched.
        /// </summary>
        private bool _isRestricted;
        public bool IsRestricted
        {
            get => _isRestricted;
            set => SetProperty(ref _isRestricted, value);
        }

        public ICommand OpenPdfCommand { get; }
        public ICommand OpenQuestionCommand { get; }
        public ICommand OpenWhatsappCommand { get; }

        public StudentFilesViewModel()
        {
            _cacheService = new CacheService();
            OpenPdfCommand = new RelayCommand<PdfFileModel>(ExecuteOpenPdf);
            OpenQuestionCommand = new RelayCommand<QuestionModel>(ExecuteOpenQuestion);
            OpenWhatsappCommand = new RelayCommand(ExecuteOpenWhatsapp);

            // Selecting the first category here starts the first LoadData from inside the
            // constructor; with no categories nothing loads until one is set.
            if (Categories.Count > 0)
            {
                SelectedCategory = Categories.First();
            }
            _ = LoadSettings();
        }

        private async Task LoadSettings()
        {
            try
            {
                // Load from cache first
                var cachedSettingsJson = _cacheService.GetCachedData(SettingsCacheKey);
                if (!string.IsNullOrEmpty(cachedSettingsJson))
                {
                    // A damaged cache file is skipped, so the server request below still runs.
                    AppSettingsModel? cachedSettings = null;
                    try { cachedSettings = JsonConvert.DeserializeObject<AppSettingsModel>(cachedSettingsJson); }
                    catch (Exception ex) { Console.WriteLine("Error parsing cached settings in Files: " + ex.Message); }
                    if (cachedSettings != null)
                    {
                        Settings = cachedSettings;
                    }
                }

                // Load from server
                var s = await FirebaseService.Instance.GetAppSettings();
                // A null server result keeps whatever the cache supplied; only a non-null result
                // overwrites Settings and the stored JSON.
                if (s != null)
                {
                    Settings = s;
                    _cacheService.CacheData(SettingsCacheKey, JsonConvert.SerializeObject(s));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading settings in Files: " + ex.Message);
            }
        }

        private void ExecuteOpenWhatsapp()
        {
            try
            {
                // Replace removes every plus sign and Trim strips only the ends, e.g. "+123 "
                // becomes "123".
                string number = string.IsNullOrEmpty(Settings.WhatsappNumber) ? "+15550100000" : Settings.WhatsappNumber;
                number = number.Replace("+", "").Trim();

                // EscapeDataString percent-encodes the Arabic text and its spaces so they fit in
                // the query string.
                string text = Uri.EscapeDataString("مرحباً، أريد الاشتراك في منصة المثال للرياضيات");
                string url = $"https://wa.me/{number}?text={text}";

                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، لم نتمكن من فتح الواتساب: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadData()
        {
            string categoryId = SelectedCategory.Key;
            // An empty or null key stops the load before IsLoading or the access check is touched.
            if (string.IsNullOrEmpty(categoryId)) return;

            IsLoading = true;
            // Access is checked on every load, so a change to the signed-in user's subscription
            // takes effect on the next category change.
            CheckSubscription(categoryId);

            if (IsRestricted)
            {
                PdfFiles.Clear();
                Questions.Clear();
                IsLoading = false;
                return;
            }

            try
            {
                // Load from cache first
                var pdfCacheKey = $"pdfs_{categoryId}";
                var cachedPdfsJson = _cacheService.GetCachedData(pdfCacheKey);
                // Cached lists are shown before any network call; a JSON parse error here goes to
                // the outer catch, which also ends this load before the server requests.
                if (!string.IsNullOrEmpty(cachedPdfsJson))
                {
                    var cachedPdfs = JsonConvert.DeserializeObject<List<PdfFileModel>>(cachedPdfsJson);
                    if (cachedPdfs != null) UpdatePdfList(cachedPdfs);
                }

                var questionCacheKey = $"questions_{categoryId}";
                var cachedQuestionsJson = _cacheService.GetCachedData(questionCacheKey);
                if (!string.IsNullOrEmpty(cachedQuestionsJson))
                {
                    var cachedQuestions = JsonConvert.DeserializeObject<List<QuestionModel>>(cachedQuestionsJson);
                    if (cachedQuestions != null) UpdateQuestionList(cachedQuestions);
                }

                // Load from server
                var pdfs = await FirebaseService.Instance.GetPdfFilesByCategory(categoryId);
                // The check repeats after each await; returning here also skips the cache write
                // and leaves IsLoading to the newer load.
                if (SelectedCategory.Key != categoryId) return;
                UpdatePdfList(pdfs);
                _cacheService.CacheData(pdfCacheKey, JsonConvert.SerializeObject(pdfs));

                var questions = await FirebaseService.Instance.GetQuestionsByCategory(categoryId);
                if (SelectedCategory.Key != categoryId) return;
                UpdateQuestionList(questions);
                _cacheService.CacheData(questionCacheKey, JsonConvert.SerializeObject(questions));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading files/exams: " + ex.Message);
            }
            finally
            {
                // Only the load for the category still selected clears the flag, so an older load
                // that finishes late cannot hide a newer load's indicator.
                if (SelectedCategory.Key == categoryId) IsLoading = false;
            }
        }

        /// <summary>
        /// The order matters: no signed-in user restricts, an "admin" role opens everything, then a
        /// global subscription or a matching entry in SubscribedCategories opens access. For
        /// example, a user subscribed only to "c1" is restricted when "c2" is selected.
        /// </summary>
        private void CheckSubscription(string categoryId)
        {
            var user = AuthService.Instance.CurrentUser;
            if (user == null)
            {
                IsRestricted = true;
                return;
            }

            if (user.Role == "admin")
            {
                IsRestricted = false;
                return;
            }

            if (user.IsSubscribed || user.SubscribedCategories.Contains(categoryId))
            {
                IsRestricted = false;
                return;
            }

            IsRestricted = true;
        }

        private void UpdatePdfList(List<PdfFileModel> list)
        {
            PdfFiles.Clear();
            // OrderBy is stable, so items with equal Order keep their source order; e.g. Orders 3,
            // 1, 2 are shown as 1, 2, 3.
            foreach (var p in list.OrderBy(p => p.Order))
            {
                PdfFiles.Add(p);
            }
        }

        private void UpdateQuestionList(List<QuestionModel> list)
        {
            Questions.Clear();
            foreach (var q in list.OrderBy(q => q.Order))
            {
                Questions.Add(q);
            }
        }

        private void ExecuteOpenPdf(PdfFileModel pdf)
        {
            if (pdf == null) return;

            try
            {
                string url = pdf.DriveUrl;
                // Turns a Drive viewer link into its preview form; Replace changes every "/view",
                // e.g. ".../d/ID/view?usp=sharing" becomes ".../d/ID/preview?usp=sharing".
                if (url.Contains("drive.google.com") && url.Contains("/view"))
                {
                    url = url.Replace("/view", "/preview");
                }

                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، لم نتمكن من فتح ملف PDF: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteOpenQuestion(QuestionModel question)
        {
            if (question == null) return;

            try
            {
                // FormUrl is handed to the shell unchanged; a failure to launch is reported to the
                // user instead of propagating.
                Process.Start(new ProcessStartInfo(question.FormUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، لم نتمكن من فتح الاختبار: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
