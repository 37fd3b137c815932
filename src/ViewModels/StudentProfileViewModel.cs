/*
 * Backs the student profile screen, showing the signed-in user's details and letting the user edit
 * the name and phone, change the password, open support and policy links, copy account data, or
 * sign out. The user is read from AuthService once at construction and re-read only after a
 * successful profile save. The edit and password forms are mutually exclusive, and each toggle
 * resets the input fields and status messages. Both save commands validate first, set IsLoading
 * while the FirebaseService call is awaited, and report the outcome through ErrorMessage or
 * SuccessMessage.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Diagnostics;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;
using SyveRio.Views;

namespace SyveRio.ViewModels
{
    public class StudentProfileViewModel : BaseViewModel
    {
        private UserModel? _user;

        // View Mode state
        private bool _isEditingProfile = false;
        private bool _isChangingPassword = false;
        private bool _isLoading = false;

        // Properties
        public string UserName => _user?.Name ?? string.Empty;
        public string UserEmail => _user?.Email ?? string.Empty;
        public string UserPhone => _user?.Phone ?? string.Empty;
        /// <summary>
        /// The comparison is exact and case-sensitive, so any role other than "admin" shows the
        /// student label.
        /// </summary>
        public string UserRole => _user?.Role == "admin" ? "أدمن (مدير)" : "طالب";
        /// <summary>
        /// Calls DeviceIdHelper again on every read instead of caching the value.
        /// </summary>
        public string UserDeviceId => DeviceIdHelper.GetUniqueDeviceId();

        /// <summary>
        /// Admins and users with IsSubscribed see the all-open text whatever their category list
        /// holds. Otherwise each category id is shown by its name from AppConstants.Categories, or
        /// as the raw id when it is unknown. For example, the ids ["a","x"] with only "a" mapped to
        /// "Math" give "Math، x".
        /// </summary>
        public string SubscribedCategoriesText
        {
            get
            {
                if (_user == null) return "لا يوجد";
                if (_user.Role == "admin" || _user.IsSubscribed) return "جميع الأقسام والفصول الدراسية مفتوحة ✅";
                if (_user.SubscribedCategories == null || _user.SubscribedCategories.Count == 0) return "لا يوجد اشتراكات نشطة حالياً.";

                var categoryNames = _user.SubscribedCategories.Select(cat =>
                    AppConstants.Categories.ContainsKey(cat) ? AppConstants.Categories[cat] : cat);
                
                return string.Join("، ", categoryNames);
            }
        }

        // Edit Profile Fields
        private string _editName = string.Empty;
        public string EditName
        {
            get => _editName;
            set => SetProperty(ref _editName, value);
        }

        private string _editPhone = string.Empty;
        public string EditPhone
        {
            get => _editPhone;
            set => SetProperty(ref _editPhone, value);
        }

        public bool IsEditingProfile
        {
            get => _isEditingProfile;
            set => SetProperty(ref _isEditingProfile, value);
        }

        // Change Password Fields
        private string _newPassword = string.Empty;
        public string NewPassword
        {
            get => _newPassword;
            set => SetProperty(ref _newPassword, value);
        }

        private string _confirmNewPassword = string.Empty;
        public string ConfirmNewPassword
        {
            get => _confirmNewPassword;
            set => SetProperty(ref _confirmNewPassword, value);
        }

        public bool IsChangingPassword
        {
            get => _isChangingPassword;
            set => SetProperty(ref _isChangingPassword, value);
        }

        // Shared status messages
        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private string _successMessage = string.Empty;
        public string SuccessMessage
        {
            get => _successMessage;
            set => SetProperty(ref _successMessage, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        // Commands
        public ICommand ToggleEditProfileCommand { get; }
        public ICommand SaveProfileCommand { get; }
        public ICommand ToggleChangePasswordCommand { get; }
        public ICommand SavePasswordCommand { get; }
        public ICommand OpenWhatsappCommand { get; }
        public ICommand OpenPrivacyPolicyCommand { get; }
        public ICommand OpenRefundPolicyCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand CopyAccountDataCommand { get; }

        /// <summary>
        /// Each command wraps a method below. The two async save methods are wrapped in lambdas,
        /// and both catch their own exceptions.
        /// </summary>
        public StudentProfileViewModel()
        {
            _user = AuthService.Instance.CurrentUser;

            ToggleEditProfileCommand = new RelayCommand(ExecuteToggleEditProfile);
            SaveProfileCommand = new RelayCommand(async () => await ExecuteSaveProfile());
            ToggleChangePasswordCommand = new RelayCommand(ExecuteToggleChangePassword);
            SavePasswordCommand = new RelayCommand(async () => await ExecuteSavePassword());
            OpenWhatsappCommand = new RelayCommand(ExecuteOpenWhatsapp);
            OpenPrivacyPolicyCommand = new RelayCommand(ExecuteOpenPrivacyPolicy);
            OpenRefundPolicyCommand = new RelayCommand(ExecuteOpenRefundPolicy);
            LogoutCommand = new RelayCommand(ExecuteLogout);
            CopyAccountDataCommand = new RelayCommand(ExecuteCopyAccountData);

            ResetFormFields();
        }

        /// <summary>
        /// When there is no user, EditName and EditPhone keep their current values, which are empty
        /// on first construction.
        /// </summary>
        private void ResetFormFields()
        {
            if (_user != null)
            {
                EditName = _user.Name;
                EditPhone = _user.Phone;
            }
            NewPassword = string.Empty;
            ConfirmNewPassword = string.Empty;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        /// <summary>
        /// Always closes the password form and clears both status messages, so a success message
        /// disappears once the user toggles a form.
        /// </summary>
        private void ExecuteToggleEditProfile()
        {
            IsEditingProfile = !IsEditingProfile;
            IsChangingPassword = false;
            ResetFormFields();
        }

        private void ExecuteToggleChangePassword()
        {
            IsChangingPassword = !IsChangingPassword;
            IsEditingProfile = false;
            ResetFormFields();
        }

        /// <summary>
        /// Validates the name before the phone and stops at the first failure, and whitespace-only
        /// input counts as missing. The values are sent untrimmed.
        /// </summary>
        private async Task ExecuteSaveProfile()
        {
            if (_user == null) return;

            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Validation
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ErrorMessage = "الاسم بالكامل مطلوب.";
                return;
            }
            if (string.IsNullOrWhiteSpace(EditPhone))
            {
                ErrorMessage = "رقم الهاتف مطلوب.";
                return;
            }

            IsLoading = true;
            try
            {
                bool success = await FirebaseService.Instance.UpdateUserProfile(_user.Uid, EditName, EditPhone);
                if (success)
                {
                    // Update Singleton local user instance
                    AuthService.Instance.UpdateCurrentUserLocal(EditName, EditPhone);
                    // Re-reads the user because the computed properties below read _user; raising
                    // their change notifications makes bound views fetch the new values.
                    _user = AuthService.Instance.CurrentUser;

                    // Notify properties to update UI bindings
                    OnPropertyChanged(nameof(UserName));
                    OnPropertyChanged(nameof(UserPhone));
                    OnPropertyChanged(nameof(SubscribedCategoriesText));

                    SuccessMessage = "تم تحديث البيانات بنجاح ✅";
                    // Closes the form by setting the property directly rather than through the
                    // toggle, so ResetFormFields does not run and the success message stays
                    // visible.
                    IsEditingProfile = false;
                }
                else
                {
                    ErrorMessage = "فشل في تحديث البيانات. تأكد من اتصال الإنترنت.";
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

        private async Task ExecuteSavePassword()
        {
            if (_user == null) return;

            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Validation
            if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 6)
            {
                ErrorMessage = "كلمة المرور الجديدة يجب ألا تقل عن 6 أحرف.";
                return;
            }
            // Runs only after the length check passes, so a short password reports the length
            // error even when the two fields differ.
            if (NewPassword != ConfirmNewPassword)
            {
                ErrorMessage = "كلمة المرور وتأكيد كلمة المرور غير متطابقين.";
                return;
            }

            IsLoading = true;
            try
            {
                bool success = await FirebaseService.Instance.UpdateUserPassword(_user.Uid, NewPassword);
                if (success)
                {
                    SuccessMessage = "تم تغيير كلمة المرور بنجاح ✅";
                    IsChangingPassword = false;
                    // The fields are cleared only on success; after a failure the typed values
                    // stay so the user can retry.
                    NewPassword = string.Empty;
                    ConfirmNewPassword = string.Empty;
                }
                else
                {
                    ErrorMessage = "فشل في تغيير كلمة المرور. تأكد من اتصال الإنترنت.";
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

        /// <summary>
        /// Prefers a number from the cached "app_settings" JSON over the built-in default. Any
        /// exception from reading the cache, parsing the JSON or launching the browser is shown in
        /// a message box.
        /// </summary>
        private void ExecuteOpenWhatsapp()
        {
            try
            {
                string whatsappNumber = "+15550100000"; // Fallback
                var cache = new CacheService();
                string cachedSettings = cache.GetCachedData("app_settings");
                if (!string.IsNullOrEmpty(cachedSettings))
                {
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingsModel>(cachedSettings);
                    if (settings != null && !string.IsNullOrEmpty(settings.WhatsappNumber))
                    {
                        whatsappNumber = settings.WhatsappNumber;
                    }
                }

                // Removes every "+" and then trims the ends, so " +123 " becomes "123"; spaces
                // inside the number are kept.
                whatsappNumber = whatsappNumber.Replace("+", "").Trim();
                string url = $"https://wa.me/{whatsappNumber}";

                // UseShellExecute hands the URL to the system's default handler instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في فتح واتساب: " + ex.Message);
            }
        }

        /// <summary>
        /// async void because RelayCommand takes a plain action; the whole body is in try/catch, so
        /// no exception escapes the void method. The settings are fetched from FirebaseService on
        /// every click, not from the cache.
        /// </summary>
        private async void ExecuteOpenPrivacyPolicy()
        {
            try
            {
                var settings = await FirebaseService.Instance.GetAppSettings();
                string privacyUrl = settings != null && !string.IsNullOrEmpty(settings.PrivacyPolicyUrl)
                                    ? settings.PrivacyPolicyUrl
                                    : "https://portal.example/privacy"; // Fallback

                Process.Start(new ProcessStartInfo
                {
                    FileName = privacyUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في فتح سياسة الخصوصية: " + ex.Message);
            }
        }

        /// <summary>
        /// Works like ExecuteOpenPrivacyPolicy but reads RefundPolicyUrl.
        /// </summary>
        private async void ExecuteOpenRefundPolicy()
        {
            try
            {
                var settings = await FirebaseService.Instance.GetAppSettings();
                string refundUrl = settings != null && !string.IsNullOrEmpty(settings.RefundPolicyUrl)
                                    ? settings.RefundPolicyUrl
                                    : "https://portal.example/refund"; // Fallback

                Process.Start(new ProcessStartInfo
                {
                    FileName = refundUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في فتح سياسة الاسترجاع: " + ex.Message);
            }
        }

        private void ExecuteLogout()
        {
            var result = MessageBox.Show("هل أنت متأكد من تسجيل الخروج؟", "تسجيل الخروج", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                AuthService.Instance.SignOut();

                // The login window is shown before the main window closes, so with WPF's default
                // shutdown-on-last-window mode the app keeps running.
                var loginView = new LoginView();
                loginView.Show();

                Application.Current.MainWindow!.Close();
                // The login window becomes the main window so that later code using
                // Application.Current.MainWindow gets a window that is still open.
                Application.Current.MainWindow = loginView;
            }
        }

        /// <summary>
        /// Copies four labelled lines (name, email, phone and device id) to the clipboard.
        /// Clipboard.SetText can throw when another program holds the clipboard; that case ends in
        /// the error message box.
        /// </summary>
        private void ExecuteCopyAccountData()
        {
            if (_user == null) return;

            string deviceId = DeviceIdHelper.GetUniqueDeviceId();
            string clipboardContent = $"الاسم: {_user.Name}\n" +
                                      $"البريد الإلكتروني: {_user.Email}\n" +
                                      $"رقم الهاتف: {_user.Phone}\n" +
                                      $"معرف الجهاز: {deviceId}";

            try
            {
                System.Windows.Clipboard.SetText(clipboardContent);
                MessageBox.Show("تم نسخ بيانات الحساب ومعرف الجهاز بنجاح إلى الحافظة! يمكنك الآن إرسالها للإدارة لتفعيل حسابك.", "تم النسخ 📋", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("عذراً، فشل نسخ البيانات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
