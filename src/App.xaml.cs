/*
 * Sets up three global exception handlers that all feed one logger, which appends to a log file
 * under the user's application data folder and shows an error dialog. Startup then initializes
 * LibVLC, starts the local HTTP server singleton, and opens MainView or LoginView depending on
 * whether a stored session passes the offline check. When it passes, a background task also checks
 * the session online and, if that fails, replaces the open window with a login view on the UI
 * thread. On exit the HTTP server and the audio protection monitoring are stopped before base
 * cleanup runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using SyveRio.Services;
using SyveRio.Views;
using Microsoft.Web.WebView2.Core;
using LibVLCSharp.Shared;

namespace SyveRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs as async void, so anything thrown after an await lands in the dispatcher handler;
        /// the catch below routes startup failures to the log instead, then ends the app, since
        /// no window is open to keep or close it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // Handlers are attached before any startup work, so a failure in the try block below,
            // or in a later event, is logged.
            this.DispatcherUnhandledException += (s, args) =>
            {
                LogException(args.Exception, "DispatcherUnhandledException");
                // Marking the exception handled keeps the application running after a UI-thread
                // exception; the user still sees the logger's dialog.
                args.Handled = true;
            };
            
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // This handler cannot stop the process from ending; it only records the exception.
                // A thrown object that is not an Exception becomes null here, and LogException
                // then writes nothing.
                LogException(args.ExceptionObject as Exception, "AppDomainUnhandledException");
            };
            
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogException(args.Exception, "TaskSchedulerUnobservedException");
                // Marking it observed stops the runtime from treating the faulted task's exception
                // as unhandled.
                args.SetObserved();
            };
            
            try
            {
                // LibVLCSharp needs its native libraries loaded through Core.Initialize before any
                // of its objects are created, so this runs first.
                Core.Initialize();
                
                // بدء خادم الفيديو المحلي المؤمن في الخلفية
                LocalHttpServer.Instance.Start();
                
                // محاولة التحقق من جلسة المستخدم المخزنة (Offline)
                bool isOffline = await AuthService.Instance.CheckOfflineSession();
                // On success MainView opens at once, and the online check runs alongside it rather
                // than delaying startup.
                if (isOffline)
                {
                    // التحقق الأونلاين للجلسة للتأكد من أن الجهاز مازال مسجلاً كجهاز وحيد على السيرفر
                    _ = Task.Run(async () =>
                    {
                        bool isAuthorized = await AuthService.Instance.VerifyDeviceSessionOnline();
                        if (!isAuthorized)
                        {
                            // The check runs on a thread-pool thread, and windows must be created
                            // on the UI thread. The await continuation holds the UI thread until
                            // MainView has been shown, so this callback cannot run earlier.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show("تم تسجيل الدخول من جهاز آخر أو تم فك ارتباط حسابك. يرجى تسجيل الدخول مجدداً.", "قيد الأمان", MessageBoxButton.OK, MessageBoxImage.Warning);
                                var loginView = new LoginView();
                                loginView.Show();
                                // MainWindow is moved to the login view before the old window is
                                // closed. That way closing it cannot end the app if shutdown
                                // follows the main window.
                                if (Application.Current.MainWindow != null && Application.Current.MainWindow != loginView)
                                {
                                    var oldMain = Application.Current.MainWindow;
                                    Application.Current.MainWindow = loginView;
                                    oldMain.Close();
                                }
                            });
                        }
                    });
                    var main = new MainView();
                    main.Show();
                }
                else
                {
                    var login = new LoginView();
                    login.Show();
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "AppStartupLogic");
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                LocalHttpServer.Instance.Stop();
                AudioProtectionService.Instance.StopMonitoring();
            }
            catch (Exception ex)
            {
                LogException(ex, "AppExitLogic");
            }
            // The catch above swallows cleanup failures, so base shutdown always runs.
            base.OnExit(e);
        }
        
        private void LogException(Exception? ex, string context)
        {
            // A null can arrive from the AppDomain handler when the thrown object was not an
            // Exception.
            if (ex == null) return;
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appDataPath, "SyveRio", "logs");
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
                    
                string logPath = Path.Combine(logDir, "error_log.txt");
                // Each entry has a timestamped header with the context, then the message and stack
                // trace, one level of inner exception, and a dashed separator. Deeper inner
                // exceptions are not written.
                string content = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}]{Environment.NewLine}" +
                                 $"Exception: {ex.Message}{Environment.NewLine}" +
                                 $"StackTrace: {ex.StackTrace}{Environment.NewLine}";
                if (ex.InnerException != null)
                {
                    content += $"InnerException: {ex.InnerException.Message}{Environment.NewLine}" +
                               $"InnerStackTrace: {ex.InnerException.StackTrace}{Environment.NewLine}";
                }
                content += "--------------------------------------------------" + Environment.NewLine;
                
                File.AppendAllText(logPath, content);
                // The dialog comes after the write, so the path it shows already holds the entry.
                // If the write throws, the outer catch swallows it and no dialog appears.
                MessageBox.Show($"حدث خطأ غير متوقع في التطبيق [{context}]:\n{ex.Message}\n\nتم حفظ التفاصيل في ملف السجلات:\n{logPath}", "خطأ غير متوقع", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // ignore secondary exceptions in logger
            }
        }
    }

}
