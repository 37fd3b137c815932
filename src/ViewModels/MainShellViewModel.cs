/*
 * Hosts the signed-in shell. It reads the current user's name and role from AuthService, builds a
 * role-dependent side menu and swaps CurrentViewModel as menu entries are chosen. Admins get five
 * management pages; everyone else gets four student pages plus a WhatsApp entry that runs a
 * command instead of showing a page. The WhatsApp command looks for a number in cached settings,
 * then on the server, then uses a fixed fallback, and opens a wa.me link through the shell. Logout
 * asks for confirmation, signs out and replaces the main window with the login window.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;

namespace SyveRio.ViewModels
{
    /// <summary>
    /// One menu entry. An entry with a Command runs that command when selected; otherwise its
    /// ViewModel becomes the shell's page.
    /// </summary>
    public class NavigationItem
    {
        public string Title { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public BaseViewModel? ViewModel { get; set; }
        public ICommand? Command { get; set; }
    }

    public class MainShellViewModel : BaseViewModel
    {
        private const string SettingsCacheKey = "app_settings";
        private readonly CacheService _cacheService = new CacheService();
        private string _userName = string.Empty;
        private string _userRole = string.Empty;
        private NavigationItem? _selectedMenuItem;
        private BaseViewModel? _currentViewModel;

        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        public string UserRole
        {
            get => _userRole;
            set => SetProperty(ref _userRole, value);
        }

        public ObservableCollection<NavigationItem> MenuItems { get; } = new ObservableCollection<NavigationItem>();

        public NavigationItem? SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                // Kept so that an action-only entry can hand the selection back to the entry that
                // was selected before it.
                var prev = _selectedMenuItem;
                if (SetProperty(ref _selectedMenuItem, value) && value != null)
                {
                    // Command entries take priority over ViewModel. The old selection is restored
                    // later through BeginInvoke, after the current change is processed. Writing
                    // the field and raising the event directly skips SetProperty, so the command
                    // does not run again. Example: with the courses entry selected, picking
                    // WhatsApp opens the link, the list shows courses selected again, and
                    // CurrentViewModel never changes.
                    if (value.Command != null) 
                    {
                        value.Command.Execute(null);
                        App.Current.Dispatcher.BeginInvoke(new System.Action(() => 
                        {
                            _selectedMenuItem = prev;
                            OnPropertyChanged(nameof(SelectedMenuItem));
                        }));
                    }
                    else if (value.ViewModel != null) CurrentViewModel = value.ViewModel;
                }
            }
        }

        public BaseViewModel? CurrentViewModel
        {
            get => _currentViewModel;
            set => SetProperty(ref _currentViewModel, value);
        }

        public ICommand LogoutCommand { get; }
        public ICommand OpenWhatsappCommand { get; }

        public MainShellViewModel()
        {
            LogoutCommand = new RelayCommand(ExecuteLogout);
            // The lambda wraps the Task-returning method so it fits the same RelayCommand
            // constructor used by the other handlers.
            OpenWhatsappCommand = new RelayCommand(async () => await ExecuteOpenWhatsapp());

            var user = AuthService.Instance.CurrentUser;
            // With no signed-in user, name and role stay empty, and SetupNavigation builds the
            // student menu because only the exact role "admin" selects the admin one.
            if (user != null)
            {
                UserName = user.Name;
                UserRole = user.Role;
            }

            SetupNavigation();
        }

        private void SetupNavigation()
        {
            MenuItems.Clear();

            if (UserRole == "admin")
            {
                // Each page's view model is created once here, so switching between entries reuses
                // the same instance along with its loaded state.
                MenuItems.Add(new NavigationItem { Title = "إدارة الطلاب", Icon = "👥", ViewModel = new AdminStudentsViewModel() });
                MenuItems.Add(new NavigationItem { Title = "إدارة الكورسات", Icon = "📚", ViewModel = new AdminCoursesViewModel() });
                MenuItems.Add(new NavigationItem { Title = "إدارة الملفات", Icon = "📄", ViewModel = new AdminPdfViewModel() });
                MenuItems.Add(new NavigationItem { Title = "إدارة الامتحانات", Icon = "📝", ViewModel = new AdminQuestionsViewModel() });
                MenuItems.Add(new NavigationItem { Title = "الإعدادات العامة", Icon = "⚙️", ViewModel = new AdminSettingsViewModel() });
            }
            else
            {
                MenuItems.Add(new NavigationItem { Title = "الرئيسية", Icon = "🏠", ViewModel = new StudentHomeViewModel() });
                MenuItems.Add(new NavigationItem { Title = "الكورسات", Icon = "📚", ViewModel = new StudentCoursesViewModel() });
                MenuItems.Add(new NavigationItem { Title = "الملفات", Icon = "📄", ViewModel = new StudentFilesViewModel() });
                MenuItems.Add(new NavigationItem { Title = "حسابي", Icon = "👤", ViewModel = new StudentProfileViewModel() });
                MenuItems.Add(new NavigationItem { Title = "واتس اب", Icon = "💬", Command = OpenWhatsappCommand });
            }

            // Setting the first entry through the property also makes it the initial
            // CurrentViewModel; in both menus the first entry is a page, not a command.
            if (MenuItems.Count > 0)
            {
                SelectedMenuItem = MenuItems[0];
            }
        }

        private async Task ExecuteOpenWhatsapp()
        {
            string whatsappNumber = string.Empty;

            try
            {
                // The cached JSON is tried first. A parse failure is only logged and falls through
                // to the server lookup.
                string cachedSettingsJson = _cacheService.GetCachedData(SettingsCacheKey);
                if (!string.IsNullOrEmpty(cachedSettingsJson))
                {
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingsModel>(cachedSettingsJson);
                    if (settings != null && !string.IsNullOrEmpty(settings.WhatsappNumber))
                    {
                        whatsappNumber = settings.WhatsappNumber;
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error reading cached settings: " + ex.Message);
            }

            if (string.IsNullOrEmpty(whatsappNumber))
            {
                try
                {
                    var settings = await FirebaseService.Instance.GetAppSettings();
                    if (settings != null)
                    {
                        whatsappNumber = settings.WhatsappNumber;
                        // A successful server fetch is cached so the next call can skip the
                        // server.
                        _cacheService.CacheData(SettingsCacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Error fetching settings from server: " + ex.Message);
                }
            }

            if (string.IsNullOrEmpty(whatsappNumber))
            {
                // Used when neither the cache nor the server yields a number.
                whatsappNumber = "+970599000000";
            }

            try
            {
                string cleanedNumber = whatsappNumber.Replace("+", "").Trim();
                string url = $"https://wa.me/{cleanedNumber}";
                // UseShellExecute hands the URL to the operating system's default handler; without
                // it, Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("عذراً، لم نتمكن من فتح الواتساب: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void ExecuteLogout()
        {
            var result = System.Windows.MessageBox.Show("هل أنت متأكد من تسجيل الخروج؟", "تسجيل الخروج", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                AuthService.Instance.SignOut();
                var loginWindow = new SyveRio.Views.LoginView();
                loginWindow.Show();
                // The old window is captured and MainWindow reassigned before closing, and the
                // close is skipped when MainWindow was null.
                var oldWindow = System.Windows.Application.Current.MainWindow;
                System.Windows.Application.Current.MainWindow = loginWindow;
                oldWindow?.Close();
            }
        }
    }
}
