/*
 * Drives the student home screen: intro text, a second banner text, an intro video and a rotating
 * banner image, all read from app settings, with built-in defaults when a value is empty.
 * LoadSettings applies cached settings first and then the server copy from FirebaseService. Each
 * assignment to Settings re-announces the derived properties, rebuilds the embed video Uri and
 * restarts banner rotation. DownloadBannersToLocalCache stores remote banner images under the
 * local application data folder and switches the view to those files. A DispatcherTimer then
 * cycles ActiveBannerImage every five seconds. Commands open a chat link or the intro video
 * through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;
using Newtonsoft.Json;

namespace SyveRio.ViewModels
{
    public class StudentHomeViewModel : BaseViewModel
    {
        private readonly CacheService _cacheService;
        /// <summary>
        /// StudentFilesViewModel uses the same key string for its cached settings.
        /// </summary>
        private const string CacheKey = "app_settings";

        private AppSettingsModel _settings = new AppSettingsModel();
        private DispatcherTimer? _bannerTimer;
        /// <summary>
        /// Position of the shown banner within LocalBannerImages; only the timer tick advances it,
        /// and it is kept across timer restarts.
        /// </summary>
        private int _currentBannerIndex = 0;

        public AppSettingsModel Settings
        {
            get => _settings;
            set
            {
                // The dependent properties only read Settings, so they are re-announced here; the
                // embed Uri and the rotation are rebuilt because both depend on the new values.
                if (SetProperty(ref _settings, value))
                {
                    OnPropertyChanged(nameof(IntroText));
                    OnPropertyChanged(nameof(SecondBannerText));
                    OnPropertyChanged(nameof(IntroVideoUrl));
                    OnPropertyChanged(nameof(BannerImages));
                    OnPropertyChanged(nameof(IsSubscribedUser));

                    UpdateEmbedVideoUrl();
                    StartBannerRotation();
                }
            }
        }

        public string IntroText
        {
            get
            {
                // A null or empty value falls back to the built-in text; SecondBannerText and
                // IntroVideoUrl follow the same pattern.
                if (!string.IsNullOrEmpty(Settings.IntroText))
                {
                    return Settings.IntroText;
                }
                return "مرحباً بك في منصة المثال للرياضيات. تصفح الكورسات وشاهد دروسك أونلاين أو أوفلاين بكل سهولة!";
            }
        }

        public string SecondBannerText
        {
            get
            {
                if (!string.IsNullOrEmpty(Settings.SecondBannerText))
                {
                    return Settings.SecondBannerText;
                }
                return "مميزات الاشتراك:\n• مشاهدة الفيديوهات بدون تقطيع وبجودة عالية.\n• إمكانية تحميل الدروس للمشاهدة بدون إنترنت.\n• ملفات ملخصة بصيغة PDF وأوراق عمل تفاعلية لكل درس.";
            }
        }

        public string IntroVideoUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(Settings.IntroVideoUrl))
                {
                    return Settings.IntroVideoUrl;
                }
                return "";
            }
        }

        public List<string> BannerImages
        {
            get
            {
                // Never returns an empty list: without configured images a one-entry default comes
                // back, which the constructor relies on when it reads index 0.
                if (Settings.BannerImages != null && Settings.BannerImages.Count > 0)
                {
                    return Settings.BannerImages;
                }
                return new List<string>
                {
                    "https://images.unsplash.com/photo-1635070041078-e363dbe005cb?q=80&w=800&auto=format&fit=crop"
                };
            }
        }

        /// <summary>
        /// Starts equal to the default banner so an image shows before any settings arrive.
        /// </summary>
        private string _activeBannerImage = "https://images.unsplash.com/photo-1635070041078-e363dbe005cb?q=80&w=800&auto=format&fit=crop";
        public string ActiveBannerImage
        {
            get => _activeBannerImage;
            set => SetProperty(ref _activeBannerImage, value);
        }

        /// <summary>
        /// The constructor's UpdateEmbedVideoUrl call assigns a Uri on every path, so the property
        /// is non-null once construction ends.
        /// </summary>
        private Uri _embedVideoUrlUri = null!;
        public Uri EmbedVideoUrlUri
        {
            get => _embedVideoUrlUri;
            set => SetProperty(ref _embedVideoUrlUri, value);
        }

        private bool _isSubscribedUser;
        public bool IsSubscribedUser
        {
            get => _isSubscribedUser;
            set => SetProperty(ref _isSubscribedUser, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public ICommand OpenWhatsappCommand { get; }
        public ICommand PlayIntroVideoCommand { get; }

        private List<string> _localBannerImages = new List<string>();
        public List<string> LocalBannerImages
        {
            // Local file paths win once any exist; until then the remote or default list from
            // BannerImages is used, so rotation works before downloads finish.
            get => _localBannerImages.Count > 0 ? _localBannerImages : BannerImages;
            set
            {
                if (SetProperty(ref _localBannerImages, value))
                {
                    // ActiveBannerImage is announced too, so bindings re-read it together with the
                    // new list.
                    OnPropertyChanged(nameof(ActiveBannerImage));
                }
            }
        }

        public StudentHomeViewModel()
        {
            _cacheService = new CacheService();
            OpenWhatsappCommand = new RelayCommand(ExecuteOpenWhatsapp);
            PlayIntroVideoCommand = new RelayCommand(ExecutePlayIntroVideo);

            // Pre-fill initial cached state from user
            var user = AuthService.Instance.CurrentUser;
            if (user != null)
            {
                // Seeded from the signed-in user; without one it stays false.
                IsSubscribedUser = user.IsSubscribed;
            }

            // Safe initial assignments
            ActiveBannerImage = BannerImages[0];
            // Gives EmbedVideoUrlUri a value before settings load; with the default empty settings
            // this is the blank page.
            UpdateEmbedVideoUrl();

            // The constructor does not wait; cached and server settings arrive after it returns.
            _ = LoadSettings();
        }

        private async Task LoadSettings()
        {
            // Load from cache first
            var cachedSettingsJson = _cacheService.GetCachedData(CacheKey);
            bool hasCache = false;
            if (!string.IsNullOrEmpty(cachedSettingsJson))
            {
                // A damaged cache file is skipped, so the server request below still runs.
                AppSettingsModel? cachedSettings = null;
                try { cachedSettings = JsonConvert.DeserializeObject<AppSettingsModel>(cachedSettingsJson); }
                catch (Exception ex) { Console.WriteLine("Error parsing cached settings in Home: " + ex.Message); }
                if (cachedSettings != null)
                {
                    Settings = cachedSettings;
                    hasCache = true;

                    // Download banners asynchronously from cache
                    _ = DownloadBannersToLocalCache(cachedSettings);
                }
            }

            // Show loader if no cache is present
            if (!hasCache)
            {
                // The loader shows only on a cold start; with cached settings the screen is
                // already filled and the server refresh runs without it.
                IsLoading = true;
            }

            try
            {
                // Load from server
                var s = await FirebaseService.Instance.GetAppSettings();
                if (s != null)
                {
                    Settings = s;
                    _cacheService.CacheData(CacheKey, JsonConvert.SerializeObject(s));
                    // This download is awaited, unlike the one on the cache pass, so IsLoading
                    // stays true until the server's banners are stored.
                    await DownloadBannersToLocalCache(s);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading settings in Home: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task DownloadBannersToLocalCache(AppSettingsModel settings)
        {
            // Without banner URLs there is nothing to download, and LocalBannerImages keeps its
            // current value.
            if (settings?.BannerImages == null || settings.BannerImages.Count == 0) return;

            try
            {
                string cacheDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SyveRio", "ImageCache");
                System.IO.Directory.CreateDirectory(cacheDir);

                var localPaths = new List<string>();
                using (var client = new System.Net.Http.HttpClient())
                {
                    foreach (var url in settings.BannerImages)
                    {
                        // Entries that are empty or do not start with "http" are passed through
                        // unchanged and keep their position in the list.
                        if (string.IsNullOrEmpty(url) || !url.StartsWith("http"))
                        {
                            localPaths.Add(url);
                            continue;
                        }

                        // GetExtension takes everything after the last dot of the final segment,
                        // query included; a missing extension or one over five characters falls
                        // back, e.g. "b.jpeg?x=1" gives ".jpeg?x=1" (9 chars) and the file is
                        // saved as ".jpg".
                        string extension = System.IO.Path.GetExtension(url);
                        if (string.IsNullOrEmpty(extension) || extension.Length > 5)
                        {
                            extension = ".jpg";
                        }

                        // The name is the SHA-256 of the URL's UTF-8 bytes as 64 hex characters,
                        // so the same URL always maps to the same file across runs.
                        string fileName = Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))) + extension;
                        string localPath = System.IO.Path.Combine(cacheDir, fileName);

                        // An existing file is reused without a request; any download or write
                        // error ends the whole loop, and LocalBannerImages stays as it was.
                        if (!System.IO.File.Exists(localPath))
                        {
                            var bytes = await client.GetByteArrayAsync(url);
                            await System.IO.File.WriteAllBytesAsync(localPath, bytes);
                        }

                        localPaths.Add(localPath);
                    }
                }

                if (localPaths.Count > 0)
                {
                    // Applied through the UI dispatcher so the bound properties change there and
                    // the new DispatcherTimer is tied to that dispatcher; the first image shows at
                    // once.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LocalBannerImages = localPaths;
                        ActiveBannerImage = LocalBannerImages[0];
                        StartBannerRotation();
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error caching banner images: " + ex.Message);
            }
        }

        private void StartBannerRotation()
        {
            // The earlier timer is stopped before a new one replaces it, so repeated calls from
            // the Settings setter and the download leave one timer ticking.
            _bannerTimer?.Stop();

            var activeImgs = LocalBannerImages;
            // With zero or one image no timer starts; a single image is simply shown.
            if (activeImgs == null || activeImgs.Count <= 1)
            {
                if (activeImgs != null && activeImgs.Count > 0)
                {
                    ActiveBannerImage = activeImgs[0];
                }
                return;
            }

            _bannerTimer = new DispatcherTimer();
            _bannerTimer.Interval = TimeSpan.FromSeconds(5);
            _bannerTimer.Tick += (s, e) =>
            {
                // The list is re-read on every tick, so a switch to local paths takes effect
                // without a restart. The modulo keeps the index in range: index 2 of 3 wraps to 0,
                // and index 4 with a two-item list gives 1.
                var imgs = LocalBannerImages;
                if (imgs == null || imgs.Count == 0) return;
                _currentBannerIndex = (_currentBannerIndex + 1) % imgs.Count;
                ActiveBannerImage = imgs[_currentBannerIndex];
            };
            _bannerTimer.Start();
        }

        private void UpdateEmbedVideoUrl()
        {
            var url = Settings.IntroVideoUrl;
            // A missing URL and one that cannot form an absolute Uri both end on the blank page.
            if (string.IsNullOrEmpty(url))
            {
                EmbedVideoUrlUri = new Uri("about:blank");
                return;
            }

            var embedUrl = ConvertUrlToEmbedUrl(url);
            try
            {
                EmbedVideoUrlUri = new Uri(embedUrl);
            }
            catch
            {
                EmbedVideoUrlUri = new Uri("about:blank");
            }
        }

        private string ConvertUrlToEmbedUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "about:blank";

            try
            {
                // Check YouTube
                string videoId = string.Empty;
                // Short links, "v=" query links and embed paths are tried in that order, and the
                // first match wins; e.g. a short link ending "/abc?t=5" and a watch link with
                // "?v=abc&t=5" both give the id "abc".
                if (url.Contains("youtu.be/"))
                {
                    videoId = url.Split(new[] { "youtu.be/" }, StringSplitOptions.None)[1].Split(new[] { '?', '&' })[0];
                }
                else if (url.Contains("v="))
                {
                    videoId = url.Split(new[] { "v=" }, StringSplitOptions.None)[1].Split(new[] { '&' })[0];
                }
                else if (url.Contains("embed/"))
                {
                    videoId = url.Split(new[] { "embed/" }, StringSplitOptions.None)[1].Split(new[] { '?' })[0];
                }

                if (!string.IsNullOrEmpty(videoId))
                {
                    // Only the id is kept, so the source link's other parameters, such as a start
                    // time, are dropped; autoplay is turned off.
                    return $"https://www.youtube.com/embed/{videoId}?autoplay=0&rel=0";
                }
            }
            catch { }

            // Return standard URL as fallback if not a recognized YouTube link
            return url;
        }

        private void ExecuteOpenWhatsapp()
        {
            // Unlike the files view's chat link, no message text is attached here.
            string number = string.IsNullOrEmpty(Settings.WhatsappNumber) ? "+15550100000" : Settings.WhatsappNumber;
            try
            {
                string cleanNumber = number.Replace("+", "").Trim();
                string url = $"https://wa.me/{cleanNumber}";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، لم نتمكن من فتح الواتساب: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecutePlayIntroVideo()
        {
            // The configured URL is opened, not the embed form; an empty value makes Process.Start
            // throw, and the error box shows instead.
            string url = IntroVideoUrl;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، لم نتمكن من تشغيل الفيديو: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops the rotation timer, if one was created, when the object is finalized.
        /// </summary>
        ~StudentHomeViewModel()
        {
            _bannerTimer?.Stop();
        }
    }
}
