/*
 * Lets an admin view and edit the app-wide settings record, including a list of banner image URLs.
 * LoadSettings reads the record from FirebaseService into the bound properties and the Banners
 * collection. The constructor starts that load, and both Cancel and Refresh run it again, which
 * discards unsaved edits. Banners are added and removed in memory only. Nothing reaches the store
 * until ExecuteSaveSettings builds a new AppSettingsModel from the current fields and sends it.
 */
using System;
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
    public class AdminSettingsViewModel : BaseViewModel
    {
        // حقول الإعدادات
        private string _introVideoUrl = string.Empty;
        public string IntroVideoUrl { get => _introVideoUrl; set => SetProperty(ref _introVideoUrl, value); }

        private string _introText = string.Empty;
        public string IntroText { get => _introText; set => SetProperty(ref _introText, value); }

        private string _secondBannerText = string.Empty;
        public string SecondBannerText { get => _secondBannerText; set => SetProperty(ref _secondBannerText, value); }

        private string _whatsappNumber = string.Empty;
        public string WhatsappNumber { get => _whatsappNumber; set => SetProperty(ref _whatsappNumber, value); }

        private string _privacyPolicyUrl = string.Empty;
        public string PrivacyPolicyUrl { get => _privacyPolicyUrl; set => SetProperty(ref _privacyPolicyUrl, value); }

        private string _refundPolicyUrl = string.Empty;
        public string RefundPolicyUrl { get => _refundPolicyUrl; set => SetProperty(ref _refundPolicyUrl, value); }

        // قائمة البنرات
        public ObservableCollection<string> Banners { get; } = new ObservableCollection<string>();

        private string _newBannerUrl = string.Empty;
        public string NewBannerUrl { get => _newBannerUrl; set => SetProperty(ref _newBannerUrl, value); }

        /// <summary>
        /// Holds the last record loaded or successfully saved; each load replaces it, even when the
        /// service returns null.
        /// </summary>
        private AppSettingsModel? _settings;
        private bool _isLoading = false;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        private string _errorMessage = string.Empty;
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        private string _successMessage = string.Empty;
        public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

        // الأوامر
        public ICommand AddBannerCommand { get; }
        public ICommand RemoveBannerCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RefreshCommand { get; }

        public AdminSettingsViewModel()
        {
            AddBannerCommand = new RelayCommand(ExecuteAddBanner);
            RemoveBannerCommand = new RelayCommand<string>(ExecuteRemoveBanner);
            SaveSettingsCommand = new RelayCommand(async () => await ExecuteSaveSettings());
            // Cancel just reloads from the store, overwriting any unsaved edits, exactly as
            // Refresh does.
            CancelCommand = new RelayCommand(async () => await LoadSettings());
            RefreshCommand = new RelayCommand(async () => await LoadSettings());

            // التحميل المبدئي
            _ = LoadSettings();
        }

        private async Task LoadSettings()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            try
            {
                _settings = await FirebaseService.Instance.GetAppSettings();
                // When the service returns null, the fields and Banners keep whatever they held
                // before.
                if (_settings != null)
                {
                    IntroVideoUrl = _settings.IntroVideoUrl;
                    IntroText = _settings.IntroText;
                    SecondBannerText = _settings.SecondBannerText;
                    WhatsappNumber = _settings.WhatsappNumber;
                    PrivacyPolicyUrl = _settings.PrivacyPolicyUrl;
                    RefundPolicyUrl = _settings.RefundPolicyUrl;

                    // Cleared and refilled rather than replaced because the collection property is
                    // get-only and the view is bound to this instance.
                    Banners.Clear();
                    if (_settings.BannerImages != null)
                    {
                        foreach (var url in _settings.BannerImages)
                        {
                            Banners.Add(url);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"خطأ في تحميل الإعدادات: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ExecuteAddBanner()
        {
            if (string.IsNullOrWhiteSpace(NewBannerUrl)) return;
            string url = NewBannerUrl.Trim();
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                MessageBox.Show("يرجى إدخال رابط صورة صحيح يبدأ بـ http أو https", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Banners.Add(url);
            // Cleared only after a successful add, so a rejected URL stays in the box for
            // correction.
            NewBannerUrl = string.Empty;
        }

        private void ExecuteRemoveBanner(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // When the same URL was added more than once, only the first matching entry is
            // removed.
            Banners.Remove(url);
        }

        private async Task ExecuteSaveSettings()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Only the WhatsApp number is required; every other field may be saved empty.
            if (string.IsNullOrWhiteSpace(WhatsappNumber))
            {
                ErrorMessage = "رقم الواتساب مطلوب.";
                return;
            }

            IsLoading = true;
            try
            {
                // Banners.ToList() copies the current entries, so later edits to the collection do
                // not change the model being saved.
                var settings = new AppSettingsModel
                {
                    IntroVideoUrl = IntroVideoUrl,
                    IntroText = IntroText,
                    SecondBannerText = SecondBannerText,
                    WhatsappNumber = WhatsappNumber,
                    PrivacyPolicyUrl = PrivacyPolicyUrl,
                    RefundPolicyUrl = RefundPolicyUrl,
                    BannerImages = Banners.ToList()
                };

                bool success = await FirebaseService.Instance.SaveAppSettings(settings);
                if (success)
                {
                    SuccessMessage = "تم حفظ الإعدادات بنجاح في قاعدة البيانات ✅";
                    // The saved model becomes the cached record directly, without reading it back
                    // from the store.
                    _settings = settings;
                }
                else
                {
                    ErrorMessage = "فشل في حفظ الإعدادات، تأكد من الاتصال.";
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
    }
}
