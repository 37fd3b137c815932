using System;
using System.IO;
using System.Windows;
using LibVLCSharp.Shared;
using SyveRio.Models;
using SyveRio.Services;

namespace SyveRio.Views
{
    /// <summary>
    /// Plays one lesson: the downloaded copy through the local server when there is one, otherwise
    /// the online link. While it is open the window is hidden from screen capture and recording
    /// tools stop the video.
    /// </summary>
    public partial class VideoPlayerView : Window
    {
        private readonly LibVLC _libVlc;
        private readonly MediaPlayer _player;
        private readonly string _source;
        private bool _started;

        public VideoPlayerView(CourseModel course, VideoQuality? quality)
        {
            InitializeComponent();
            Title = course.Title;
            _source = ResolveSource(course, quality);

            _libVlc = new LibVLC();
            _player = new MediaPlayer(_libVlc);
            VideoViewControl.MediaPlayer = _player;

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// A completed download whose file is still there wins; then the chosen quality's HLS
        /// link, its MP4 link, and last the course's own links.
        /// </summary>
        private static string ResolveSource(CourseModel course, VideoQuality? quality)
        {
            var task = VideoDownloadService.Instance.GetTask(course.Id);
            if (task != null && task.Status == "completed" && File.Exists(task.FilePath))
                return LocalHttpServer.Instance.ToLocalUrl(task.FilePath);
            if (!string.IsNullOrEmpty(quality?.HlsUrl)) return quality.HlsUrl;
            if (!string.IsNullOrEmpty(quality?.Mp4Url)) return quality.Mp4Url;
            return !string.IsNullOrEmpty(course.HlsUrl) ? course.HlsUrl : course.Mp4Url;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ScreenProtectionService.EnableProtection(this);

            var (isBlocked, message) = AudioProtectionService.Instance.CheckCurrentStatus();
            AudioProtectionService.Instance.ViolationStatusChanged += OnViolationStatusChanged;
            AudioProtectionService.Instance.StartMonitoring();

            if (isBlocked) ShowViolation(message);
            else StartPlayback();
        }

        private void StartPlayback()
        {
            if (_started)
            {
                _player.Play();
                return;
            }
            if (string.IsNullOrEmpty(_source))
            {
                MessageBox.Show("عذراً، لا يوجد رابط متاح لهذا الفيديو.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            using var media = new Media(_libVlc, new Uri(_source));
            _started = _player.Play(media);
        }

        /// <summary>
        /// Raised on a timer thread, so the window is changed through the dispatcher.
        /// </summary>
        private void OnViolationStatusChanged(bool violated, string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (violated) ShowViolation(message);
                else HideViolation();
            }));
        }

        private void ShowViolation(string message)
        {
            if (_player.IsPlaying) _player.Pause();
            ViolationTextBlock.Text = message;
            VideoViewControl.Visibility = Visibility.Collapsed;
            ViolationOverlay.Visibility = Visibility.Visible;
            PlayPauseButton.IsEnabled = false;
        }

        /// <summary>
        /// The violation paused the video, so playback resumes with the overlay gone.
        /// </summary>
        private void HideViolation()
        {
            ViolationOverlay.Visibility = Visibility.Collapsed;
            VideoViewControl.Visibility = Visibility.Visible;
            PlayPauseButton.IsEnabled = true;
            StartPlayback();
            PlayPauseButton.Content = "⏸️ إيقاف مؤقت";
        }

        /// <summary>
        /// A killed process may still be listed for a moment, so no check is made here: a recorder
        /// still running is set again, with the overlay, by the monitor's next scan.
        /// </summary>
        private void CloseRecordersButton_Click(object sender, RoutedEventArgs e)
        {
            AudioProtectionService.Instance.KillOffendingProcesses();
            AudioProtectionService.Instance.ResetViolation();
            HideViolation();
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_player.IsPlaying)
            {
                _player.Pause();
                PlayPauseButton.Content = "▶️ تشغيل";
            }
            else
            {
                StartPlayback();
                PlayPauseButton.Content = "⏸️ إيقاف مؤقت";
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            AudioProtectionService.Instance.StopMonitoring();
            AudioProtectionService.Instance.ViolationStatusChanged -= OnViolationStatusChanged;
            _player.Stop();
            VideoViewControl.MediaPlayer = null;
            _player.Dispose();
            _libVlc.Dispose();
        }
    }
}
