/*
 * Wraps one course for a course card and combines three sources of state: the course itself, the
 * signed-in user's subscription (checked once, at construction), and the VideoDownloadService task
 * for this course id. UpdateDownloadStatus maps the task's status onto the card's flags and texts.
 * The service's progress and status events call back into this class, and Dispatcher.Invoke moves
 * each update onto the UI thread. Play and download are gated by IsRestricted and ask for a
 * quality when the course offers several. The service's events hold a reference to this instance
 * until UnsubscribeEvents removes the handlers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyveRio.Models;
using SyveRio.Services;
using SyveRio.Helpers;
using SyveRio.Views;

namespace SyveRio.ViewModels
{
    public class CourseItemViewModel : BaseViewModel
    {
        private readonly CourseModel _course;
        
        public CourseModel Course => _course;
        
        private string _statusText = "تحميل 📥";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        private double _progress;
        public double Progress
        {
            get => _progress;
            set
            {
                if (SetProperty(ref _progress, value))
                {
                    // ProgressPercentage is computed from Progress, so it needs its own
                    // notification: a Progress of 0.4567 shows as 45.7%.
                    OnPropertyChanged(nameof(ProgressPercentage));
                }
            }
        }

        public string ProgressPercentage => $"{Progress * 100:F1}%";

        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (SetProperty(ref _isDownloading, value))
                {
                    // Re-announced so bindings re-read these display properties whenever the
                    // download state flips.
                    OnPropertyChanged(nameof(DownloadButtonText));
                    OnPropertyChanged(nameof(DownloadButtonBackground));
                    OnPropertyChanged(nameof(ShowProgressBar));
                }
            }
        }

        private bool _isDownloaded;
        public bool IsDownloaded
        {
            get => _isDownloaded;
            set
            {
                if (SetProperty(ref _isDownloaded, value))
                {
                    OnPropertyChanged(nameof(IsNotDownloaded));
                    OnPropertyChanged(nameof(ShowDownloadButton));
                    OnPropertyChanged(nameof(DownloadButtonText));
                    OnPropertyChanged(nameof(DownloadButtonBackground));
                    OnPropertyChanged(nameof(ShowProgressBar));
                    OnPropertyChanged(nameof(CardBackground));
                    OnPropertyChanged(nameof(CardBorderBrush));
                    OnPropertyChanged(nameof(ShowDeleteButton));
                }
            }
        }

        /// <summary>
        /// Hidden for courses that are already downloaded and for courses whose CanDownload is
        /// false.
        /// </summary>
        public bool ShowDownloadButton => IsNotDownloaded && _course.CanDownload;

        public bool IsNotDownloaded => !IsDownloaded;

        private string _downloadButtonText = "تنزيل 📥";
        public string DownloadButtonText
        {
            get => _downloadButtonText;
            set => SetProperty(ref _downloadButtonText, value);
        }

        /// <summary>
        /// Read live from the service on each access, so the screen updates only when a
        /// notification for this property is raised, as UpdateDownloadStatus does.
        /// </summary>
        public string DownloadButtonBackground
        {
            get
            {
                var task = VideoDownloadService.Instance.GetTask(_course.Id);
                if (task != null && (task.Status == "downloading" || task.Status == "paused"))
                {
                    return "#E65100"; // Orange for pause/resume
                }
                return "#1976D2"; // Blue for normal download
            }
        }

        public string CardBackground => IsDownloaded ? "#0B2F1D" : "#1A1A24";

        public string CardBorderBrush => IsDownloaded ? "#10B981" : "#2A2A35";

        /// <summary>
        /// Visible once the course is downloaded or a partial download has received some bytes.
        /// </summary>
        public bool ShowDeleteButton => IsDownloaded || ShowProgressBar;

        public bool ShowProgressBar
        {
            get
            {
                var task = VideoDownloadService.Instance.GetTask(_course.Id);
                // A task that has downloaded nothing yet, or one marked completed, shows no
                // progress bar.
                return task != null && task.Status != "completed" && task.DownloadedBytes > 0;
            }
        }

        private bool _isRestricted;
        public bool IsRestricted
        {
            get => _isRestricted;
            set => SetProperty(ref _isRestricted, value);
        }

        public ICommand PlayCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// Reads the current download and subscription state before subscribing to service events,
        /// so the card starts out correct even if no event ever arrives.
        /// </summary>
        public CourseItemViewModel(CourseModel course)
        {
            _course = course;

            PlayCommand = new RelayCommand(ExecutePlay);
            DownloadCommand = new RelayCommand(ExecuteDownload);
            DeleteCommand = new RelayCommand(ExecuteDelete);

            UpdateDownloadStatus();
            CheckSubscription();

            // Subscribe to progress updates
            VideoDownloadService.Instance.DownloadProgressChanged += OnDownloadProgressChanged;
            VideoDownloadService.Instance.DownloadStatusChanged += OnDownloadStatusChanged;
        }

        /// <summary>
        /// Decides access in this order: with no signed-in user the course is restricted; admins,
        /// free courses, globally subscribed users and users subscribed to this course's category
        /// are allowed; anyone else is restricted. It runs only at construction, so this card does
        /// not see later changes to the user's subscription.
        /// </summary>
        private void CheckSubscription()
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

            if (_course.IsFree)
            {
                IsRestricted = false;
                return;
            }

            // Check if user is subscribed globally or for this category
            if (user.IsSubscribed || user.SubscribedCategories.Contains(_course.CategoryId))
            {
                IsRestricted = false;
                return;
            }

            IsRestricted = true;
        }

        /// <summary>
        /// Brings every flag and text in line with the service task. Courses with CanDownload false
        /// are forced into streaming-only mode, and any leftover task for them is deleted in the
        /// background. For other courses, the task's status string selects one of four display
        /// states, and a missing task shows the plain download state.
        /// </summary>
        public void UpdateDownloadStatus()
        {
            if (!_course.CanDownload)
            {
                var task = VideoDownloadService.Instance.GetTask(_course.Id);
                if (task != null)
                {
                    // Clear task from tracking and disk
                    _ = Task.Run(async () => await VideoDownloadService.Instance.DeleteDownload(_course.Id));
                }
                
                IsDownloaded = false;
                IsDownloading = false;
                StatusText = "مشاهدة مباشرة 🔒";
                DownloadButtonText = "تنزيل 📥";
            }
            else
            {
                var task = VideoDownloadService.Instance.GetTask(_course.Id);
                if (task != null)
                {
                    // Progress is DownloadedBytes divided by TotalBytes: 50 MB of 200 MB gives
                    // 0.25, shown as 25.0%. A TotalBytes of 0 yields 0 instead of NaN or infinity.
                    Progress = task.TotalBytes > 0 ? (double)task.DownloadedBytes / task.TotalBytes : 0;

                    if (task.Status == "completed")
                    {
                        IsDownloaded = true;
                        IsDownloading = false;
                        StatusText = "مُحمّل 💾";
                        DownloadButtonText = "تنزيل 📥";
                    }
                    else if (task.Status == "downloading")
                    {
                        IsDownloaded = false;
                        IsDownloading = true;
                        // Sizes in MB divide bytes by 1024 * 1024, so 52428800 bytes show as
                        // 50.0MB.
                        StatusText = $"جاري التحميل... {Progress * 100:F1}% ({task.DownloadedBytes / (1024.0 * 1024.0):F1}MB / {task.TotalBytes / (1024.0 * 1024.0):F1}MB)";
                        DownloadButtonText = "إيقاف مؤقت ⏸️";
                    }
                    else if (task.Status == "paused")
                    {
                        IsDownloaded = false;
                        IsDownloading = false;
                        StatusText = $"موقوف مؤقتاً {Progress * 100:F1}% ({task.DownloadedBytes / (1024.0 * 1024.0):F1}MB / {task.TotalBytes / (1024.0 * 1024.0):F1}MB)";
                        DownloadButtonText = "استكمال 📥";
                    }
                    else
                    {
                        IsDownloaded = false;
                        IsDownloading = false;
                        StatusText = "تحميل 📥";
                        DownloadButtonText = "تنزيل 📥";
                    }
                }
                else
                {
                    IsDownloaded = false;
                    IsDownloading = false;
                    StatusText = "تحميل 📥";
                    DownloadButtonText = "تنزيل 📥";
                }
            }

            // Raised explicitly because these properties read the service task or the course, and
            // the setters above notify only when their own flag actually changed.
            OnPropertyChanged(nameof(ShowDownloadButton));
            OnPropertyChanged(nameof(ShowProgressBar));
            OnPropertyChanged(nameof(ProgressPercentage));
            OnPropertyChanged(nameof(DownloadButtonBackground));
            OnPropertyChanged(nameof(CardBackground));
            OnPropertyChanged(nameof(CardBorderBrush));
            OnPropertyChanged(nameof(ShowDeleteButton));
        }

        /// <summary>
        /// Returns early for events about other courses, because every card receives progress for
        /// every task. Dispatcher.Invoke blocks the calling thread until the UI thread has applied
        /// the update.
        /// </summary>
        private void OnDownloadProgressChanged(string taskId, double progress, long downloaded, long total)
        {
            if (taskId != _course.Id) return;
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                Progress = progress;
                StatusText = $"جاري التحميل... {progress * 100:F1}% ({downloaded / (1024.0 * 1024.0):F1}MB / {total / (1024.0 * 1024.0):F1}MB)";
                OnPropertyChanged(nameof(ShowDownloadButton));
                OnPropertyChanged(nameof(ShowProgressBar));
                OnPropertyChanged(nameof(ProgressPercentage));
                OnPropertyChanged(nameof(ShowDeleteButton));
            });
        }

        /// <summary>
        /// Re-reads the whole state from the service instead of using the status argument, which
        /// this handler ignores.
        /// </summary>
        private void OnDownloadStatusChanged(string taskId, string status)
        {
            if (taskId != _course.Id) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateDownloadStatus();
            });
        }

        /// <summary>
        /// Restricted users are offered the WhatsApp contact instead of playback. Otherwise,
        /// several qualities prompt a choice and cancelling stops playback; a single quality is
        /// used directly; with no qualities, null is passed to VideoPlayerView.
        /// </summary>
        private void ExecutePlay()
        {
            if (IsRestricted)
            {
                var result = MessageBox.Show("عذراً، هذا الكورس للمشتركين فقط. هل تود التواصل مع الإدارة عبر واتساب للاشتراك وتفعيل الكورس الآن؟", "تنبيه الاشتراك", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    OpenWhatsappForSubscription();
                }
                return;
            }

            VideoQuality? selectedQuality = null;
            var qualities = _course.GetEffectiveQualities();

            if (qualities.Count > 1)
            {
                var dialog = new QualitySelectionWindow(qualities, "اختر الجودة المناسبة للمشاهدة المباشرة:");
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() == true)
                {
                    selectedQuality = dialog.SelectedQuality;
                }
                else
                {
                    return;
                }
            }
            else if (qualities.Count == 1)
            {
                selectedQuality = qualities[0];
            }

            var player = new VideoPlayerView(_course, selectedQuality);
            player.ShowDialog();
        }

        private void OpenWhatsappForSubscription()
        {
            // Used unless the cached app settings supply a non-empty WhatsApp number.
            string number = "+970599000000";
            try
            {
                var cache = new CacheService();
                string? cached = cache.GetCachedData("app_settings");
                if (!string.IsNullOrEmpty(cached))
                {
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingsModel>(cached);
                    if (settings != null && !string.IsNullOrEmpty(settings.WhatsappNumber))
                    {
                        number = settings.WhatsappNumber;
                    }
                }
            }
            catch { }

            // Any failure while reading the settings is swallowed above, so a missing or
            // unreadable cache still opens the chat with the fallback number.
            try
            {
                // The number is stripped of '+' and surrounding spaces before it is appended to
                // the chat link; UseShellExecute hands the link to the system's default handler.
                var psi = new System.Diagnostics.ProcessStartInfo("https://wa.me/" + number.Replace("+", "").Trim())
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"عذراً، لم نتمكن من فتح الواتساب: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// While a download is running, the same command pauses it instead of starting another;
        /// otherwise it picks a quality the same way ExecutePlay does and starts the download.
        /// </summary>
        private async void ExecuteDownload()
        {
            if (IsRestricted)
            {
                var result = MessageBox.Show("عذراً، يجب الاشتراك لتنزيل هذا الكورس. هل تود التواصل مع الإدارة عبر واتساب للاشتراك وتفعيل الكورس الآن؟", "تنبيه الاشتراك", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    OpenWhatsappForSubscription();
                }
                return;
            }

            if (IsDownloading)
            {
                VideoDownloadService.Instance.PauseDownload(_course.Id);
            }
            else
            {
                VideoQuality? selectedQuality = null;
                var qualities = _course.GetEffectiveQualities();

                if (qualities.Count > 1)
                {
                    var dialog = new QualitySelectionWindow(qualities, "اختر جودة الفيديو المطلوبة للتنزيل:");
                    dialog.Owner = Application.Current.MainWindow;
                    if (dialog.ShowDialog() == true)
                    {
                        selectedQuality = dialog.SelectedQuality;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (qualities.Count == 1)
                {
                    selectedQuality = qualities[0];
                }

                // Prefers the chosen quality's HLS URL, then its MP4 URL, then the course's own
                // HlsUrl; with no qualities at all, selectedQuality is null and the course URL is
                // used.
                string urlToDownload = selectedQuality != null && !string.IsNullOrEmpty(selectedQuality.HlsUrl)
                    ? selectedQuality.HlsUrl
                    : !string.IsNullOrEmpty(selectedQuality?.Mp4Url)
                        ? selectedQuality.Mp4Url
                        : _course.HlsUrl;

                await VideoDownloadService.Instance.StartDownload(_course.Id, urlToDownload);
            }
        }

        /// <summary>
        /// No local flags change here; the card's state changes only through UpdateDownloadStatus,
        /// which the status event calls.
        /// </summary>
        private async void ExecuteDelete()
        {
            var result = MessageBox.Show($"هل أنت متأكد من حذف الفيديو '{_course.Title}' من جهازك؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                await VideoDownloadService.Instance.DeleteDownload(_course.Id);
            }
        }

        /// <summary>
        /// Removes the handlers added in the constructor; until this is called, the service keeps a
        /// reference to this instance and keeps invoking it.
        /// </summary>
        public void UnsubscribeEvents()
        {
            VideoDownloadService.Instance.DownloadProgressChanged -= OnDownloadProgressChanged;
            VideoDownloadService.Instance.DownloadStatusChanged -= OnDownloadStatusChanged;
        }
    }
}
