/*
 * Drives the student home screen's intro video and its full-screen mode. When the control gets a
 * new view model, or that view model's IntroVideoUrl changes, the code takes a video id out of the
 * URL. It writes a small HTML page embedding that video into a local cache folder and shows the
 * page in a WebView2 through a virtual host mapping. When the embedded player enters or leaves
 * full screen, the browser's event switches the host window between two layouts. Full screen is a
 * borderless, topmost layout with the shell's header and sidebar collapsed; before switching, the
 * window's style, state and topmost flag are saved so they can be restored. Links that ask for a
 * new window go to the system's default browser instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using SyveRio.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SyveRio.Views
{
    public partial class StudentHomeView : UserControl
    {
        /// <summary>
        /// Topmost value captured on entering full screen and put back on leaving it.
        /// </summary>
        private bool _originalTopmost;
        /// <summary>
        /// True from the first full-screen entry until exit; it keeps a repeated entry event from
        /// overwriting the saved window values.
        /// </summary>
        private bool _isFullScreenState = false;
        /// <summary>
        /// The defaults on this and the next field apply only if exit runs before any entry has
        /// saved real values.
        /// </summary>
        private WindowStyle _originalWindowStyle = WindowStyle.SingleBorderWindow;
        private WindowState _originalWindowState = WindowState.Maximized;
        /// <summary>
        /// URL of the last load request; UpdateVideoPlayer compares against it so a repeated change
        /// with the same URL doesn't reload the page.
        /// </summary>
        private string _lastLoadedVideoUrl = string.Empty;
        /// <summary>
        /// Created once: the browser core accepts no other environment after it was initialized.
        /// </summary>
        private System.Threading.Tasks.Task<CoreWebView2Environment>? _environmentTask;

        /// <summary>
        /// Loads the XAML and subscribes to DataContextChanged, so the player starts once a view
        /// model is assigned.
        /// </summary>
        public StudentHomeView()
        {
            InitializeComponent();

            // Wire up DataContextChanged to initialize player after data context is set
            this.DataContextChanged += StudentHomeView_DataContextChanged;
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so only
        /// the current one drives the player. Any other value, null included, blanks the browser.
        /// The blanking happens only if the core already exists, because setting Source on an
        /// uninitialized control would start the browser on its own.
        /// </summary>
        private void StudentHomeView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is StudentHomeViewModel oldVm)
            {
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is StudentHomeViewModel newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
                // Clearing it means a new view model whose URL equals the old one's still gets a
                // fresh load.
                _lastLoadedVideoUrl = string.Empty; // Force load
                UpdateVideoPlayer(newVm);
            }
            else
            {
                try
                {
                    if (MyWebView.CoreWebView2 != null)
                    {
                        MyWebView.Source = new Uri("about:blank");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reacts only to IntroVideoUrl and reads the view model from DataContext rather than from
        /// the sender.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StudentHomeViewModel.IntroVideoUrl))
            {
                if (this.DataContext is StudentHomeViewModel vm)
                {
                    UpdateVideoPlayer(vm);
                }
            }
        }

        /// <summary>
        /// Runs as async void, so callers don't wait for it; every exception is caught at the end
        /// and written to the console. Steps: skip if the URL is unchanged, get the shared
        /// environment, initialize the core, then show either a blank page or the embed page.
        /// </summary>
        private async void UpdateVideoPlayer(StudentHomeViewModel vm)
        {
            try
            {
                string videoUrl = vm.IntroVideoUrl;
                
                // Skip reloading if the same URL is already loaded
                if (_lastLoadedVideoUrl == videoUrl) return;
                // Recorded before any await, so a second call with the same URL during
                // initialization returns at the check above.
                _lastLoadedVideoUrl = videoUrl;

                // Keeps this player's browser profile in its own folder under local application
                // data.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveRio", "WebView2Data_Intro");
                // ??= starts environment creation only on the first call; later calls await the
                // same task, so every EnsureCoreWebView2Async call receives the identical
                // environment.
                var env = await (_environmentTask ??= CoreWebView2Environment.CreateAsync(null, userDataFolder, null));

                string videoId = ExtractVideoId(videoUrl);
                // A null, empty or unrecognized URL still initializes the browser and then shows a
                // blank page, clearing any earlier video.
                if (string.IsNullOrEmpty(videoId))
                {
                    await MyWebView.EnsureCoreWebView2Async(env);
                    // Must follow the ensure step, because it needs CoreWebView2 to exist.
                    ConfigureWebViewSettings();
                    MyWebView.Source = new Uri("about:blank");
                    return;
                }

                await MyWebView.EnsureCoreWebView2Async(env);
                ConfigureWebViewSettings();

                // Escaping keeps characters such as spaces or quotes from breaking the iframe src
                // attribute; for example, a space becomes %20.
                string encodedVideoId = Uri.EscapeDataString(videoId);

                // In this interpolated verbatim string, doubled braces give literal CSS braces.
                // The iframe has autoplay off, and allowfullscreen lets the player raise the
                // full-screen event handled below.
                string html = $@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<style>
html, body {{ width: 100%; height: 100%; margin: 0; padding: 0; background-color: #1A1A24; overflow: hidden; }}
.video-container {{ position: relative; width: 100%; height: 100%; border-radius: 12px; overflow: hidden; }}
iframe {{ position: absolute; top: 0; left: 0; width: 100%; height: 100%; border: none; border-radius: 12px; }}
</style>
</head>
<body>
<div class='video-container'>
<iframe src='https://www.youtube-nocookie.com/embed/{encodedVideoId}?autoplay=0&rel=0' 
        allow='accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture' 
        referrerpolicy='strict-origin-when-cross-origin'
        allowfullscreen></iframe>
</div>
</body>
</html>";

                string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveRio", "WebCache");
                Directory.CreateDirectory(cacheFolder);
                string htmlFilePath = Path.Combine(cacheFolder, "video.html");
                // The same file is overwritten on every load, so only the latest video page
                // exists.
                File.WriteAllText(htmlFilePath, html);

                // Serves the cache folder under a virtual https host name, so the page loads from
                // an https origin rather than from a file path.
                MyWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("appcontent.example", cacheFolder, CoreWebView2HostResourceAccessKind.Allow);
                MyWebView.Source = new Uri("https://appcontent.example/video.html");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error initializing WebView2: " + ex.Message);
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription per handler, however many
        /// times the video reloads.
        /// </summary>
        private void ConfigureWebViewSettings()
        {
            if (MyWebView.CoreWebView2 != null)
            {
                MyWebView.CoreWebView2.ContainsFullScreenElementChanged -= CoreWebView2_ContainsFullScreenElementChanged;
                MyWebView.CoreWebView2.ContainsFullScreenElementChanged += CoreWebView2_ContainsFullScreenElementChanged;

                MyWebView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                MyWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            }
        }

        /// <summary>
        /// Handled is set first, so the browser never opens its own popup, even when the URI is
        /// rejected or launching fails. Only absolute http or https URIs are passed to the shell.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// The event arguments carry no value, so the current state is read from
        /// ContainsFullScreenElement inside a synchronous dispatcher call.
        /// </summary>
        private void CoreWebView2_ContainsFullScreenElementChanged(object sender, object e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                bool isFullScreen = MyWebView.CoreWebView2.ContainsFullScreenElement;
                SetAppFullScreen(isFullScreen);
            });
        }

        /// <summary>
        /// Looks up the shell's named elements in the hosting window; any missing ones are skipped.
        /// Leaving full screen applies fixed values (sidebar width 220, margins 15 and 10, card
        /// height 300) rather than values measured before entry, so these must match the XAML
        /// layout.
        /// </summary>
        private void SetAppFullScreen(bool isFullScreen)
        {
            var window = Window.GetWindow(this);
            // A control that is not yet in a window has nothing to resize.
            if (window == null) return;

            var headerBorder = window.FindName("HeaderBorder") as UIElement;
            var sidebarBorder = window.FindName("SidebarBorder") as UIElement;
            var sidebarColumn = window.FindName("SidebarColumn") as ColumnDefinition;
            var mainContentCtrl = window.FindName("MainContentControl") as FrameworkElement;

            if (isFullScreen)
            {
                // Saves only on the first entry; a repeated true event would otherwise record None
                // and Topmost true as the values to restore.
                if (!_isFullScreenState)
                {
                    _originalWindowStyle = window.WindowStyle;
                    _originalWindowState = window.WindowState;
                    _originalTopmost = window.Topmost;
                    _isFullScreenState = true;
                }

                // 1. Hide window chrome and sidebar
                if (headerBorder != null) headerBorder.Visibility = Visibility.Collapsed;
                if (sidebarBorder != null) sidebarBorder.Visibility = Visibility.Collapsed;
                if (sidebarColumn != null) sidebarColumn.Width = new GridLength(0);
                if (mainContentCtrl != null) mainContentCtrl.Margin = new Thickness(0);

                // 2. Remove margins and scrollbars from home layout to make content cover whole screen
                this.RootGrid.Margin = new Thickness(0);
                this.HomeScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                this.MainContentStack.Margin = new Thickness(0);
                this.BannerBorder.Visibility = Visibility.Collapsed;
                this.SubscriptionBorder.Visibility = Visibility.Collapsed;
                this.WelcomeCardBorder.Visibility = Visibility.Collapsed;
                this.StaticBannerBorder.Visibility = Visibility.Collapsed;
                this.VideoHeaderPanel.Visibility = Visibility.Collapsed;
                this.ExitFullScreenButton.Visibility = Visibility.Visible;

                // 3. Expand Video Card to cover full screen height and width
                Grid.SetColumnSpan(VideoCardBorder, 2);
                // Fixed to the primary screen's height, for example 1080 on a 1920x1080 primary
                // display.
                VideoCardBorder.Height = SystemParameters.PrimaryScreenHeight;
                VideoCardBorder.Margin = new Thickness(0);
                VideoCardBorder.Padding = new Thickness(0);
                VideoCardBorder.BorderThickness = new Thickness(0);

                // 4. Maximize to Topmost popup
                window.WindowStyle = WindowStyle.None;
                window.WindowState = WindowState.Maximized;
                window.Topmost = true;
            }
            else
            {
                // Clearing the flag lets the next entry save fresh window values; exit runs in
                // full even when not in full screen.
                _isFullScreenState = false;

                // 1. Restore window chrome and sidebar
                if (headerBorder != null) headerBorder.Visibility = Visibility.Visible;
                if (sidebarBorder != null) sidebarBorder.Visibility = Visibility.Visible;
                if (sidebarColumn != null) sidebarColumn.Width = new GridLength(220);
                if (mainContentCtrl != null) mainContentCtrl.Margin = new Thickness(15);

                // 2. Restore home layout margins and scrollbars
                this.RootGrid.Margin = new Thickness(10);
                this.HomeScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                this.MainContentStack.Margin = new Thickness(0, 0, 10, 0);
                this.ExitFullScreenButton.Visibility = Visibility.Collapsed;
                this.BannerBorder.Visibility = Visibility.Visible;
                // The subscription card comes back only for users who aren't subscribed; otherwise
                // it stays collapsed.
                if (this.DataContext is StudentHomeViewModel vm && !vm.IsSubscribedUser)
                {
                    this.SubscriptionBorder.Visibility = Visibility.Visible;
                }
                this.WelcomeCardBorder.Visibility = Visibility.Visible;
                this.StaticBannerBorder.Visibility = Visibility.Visible;
                this.VideoHeaderPanel.Visibility = Visibility.Visible;

                // 3. Restore Video Card proportions
                Grid.SetColumnSpan(VideoCardBorder, 1);
                VideoCardBorder.Height = 300;
                VideoCardBorder.Margin = new Thickness(0, 0, 15, 0);
                VideoCardBorder.Padding = new Thickness(25);
                VideoCardBorder.BorderThickness = new Thickness(1);

                // 4. Restore original window properties
                window.WindowStyle = _originalWindowStyle;
                window.WindowState = _originalWindowState;
                window.Topmost = _originalTopmost;
            }
        }

        /// <summary>
        /// Asks the page to leave full screen, which may raise the change event again with false.
        /// It also restores the layout directly, so the button works even if the script call
        /// throws; a second restore only reapplies the same values.
        /// </summary>
        private void ExitFullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MyWebView.CoreWebView2.ExecuteScriptAsync("document.exitFullscreen();");
            }
            catch { }
            SetAppFullScreen(false);
        }

        /// <summary>
        /// Tries three URL shapes in order. "youtu.be/abc?t=5" takes the text after the last slash
        /// and cuts it at '?', giving "abc". "watch?v=abc&amp;list=x" cuts at '&amp;', giving
        /// "abc". "/embed/abc?rel=0" cuts at '?', giving "abc". It returns null for null, empty or
        /// other URLs.
        /// </summary>
        private string? ExtractVideoId(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                if (url.Contains("youtu.be/"))
                {
                    // A trailing slash yields an empty id, which UpdateVideoPlayer treats like a
                    // missing one.
                    string id = url.Substring(url.LastIndexOf('/') + 1);
                    if (id.Contains("?")) id = id.Split('?')[0];
                    return id;
                }
                else if (url.Contains("v="))
                {
                    int idx = url.IndexOf("v=");
                    string id = url.Substring(idx + 2);
                    int ampIdx = id.IndexOf('&');
                    if (ampIdx != -1) id = id.Substring(0, ampIdx);
                    int queryIdx = id.IndexOf('?');
                    if (queryIdx != -1) id = id.Substring(0, queryIdx);
                    return id;
                }
                else if (url.Contains("/embed/"))
                {
                    // Adding 7 skips the length of "/embed/".
                    string id = url.Substring(url.IndexOf("/embed/") + 7);
                    int queryIdx = id.IndexOf('?');
                    if (queryIdx != -1) id = id.Substring(0, queryIdx);
                    int ampIdx = id.IndexOf('&');
                    if (ampIdx != -1) id = id.Substring(0, ampIdx);
                    return id;
                }
            }
            catch { }
            return null;
        }
    }
}
