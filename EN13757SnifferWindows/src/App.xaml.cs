/*
 * Starts a WPF application gated by a license, then runs it on a generic host. Startup reads a
 * license code from the per-user registry, swaps in an evaluation code if it is not valid, and
 * shows a license dialog for evaluation or invalid licenses. It then registers services according
 * to the license's features, starts the host and installs global exception handlers. The main
 * window appears only after the keystore passphrase dialog succeeds. On exit the host is stopped
 * and the window placement is saved.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using EN13757SnifferWindows.Services;
using LogicNP.CryptoLicensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RestoreWindowPlace;

namespace EN13757SnifferWindows {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {

        public const string registryKeyName = "HKEY_CURRENT_USER\\Software\\MilaTix\\CollectorApp";

        /// <summary>
        /// Stays null if the license dialog is declined, which is why OnExit checks it.
        /// </summary>
        private IHost? host;

        public WindowPlace WindowPlace { get; }

        public App() {
            // Placement is loaded here and written back in OnExit.
            WindowPlace = new WindowPlace("placement.config");
        }

        private static void ConfigureServices(IConfiguration configuration, IServiceCollection services, CryptoLicense license) {
            services.AddSingleton(license);
            services.AddSingleton<KeystoreController>();
            services.AddSingleton<MainWindow>();
            services.AddSingleton<KeystorePassphraseDialog>();
            // Without feature 4 or 3, the registration uses a factory that returns null instead of
            // an instance, so code that receives this service must allow for null.
            if (license.IsFeaturePresentEx(4) || license.IsFeaturePresentEx(3)) {
                services.AddSingleton<PluginLoaderService>();
            } else {
                services.AddSingleton<PluginLoaderService>(_ => null!);
            }
            // Registered as a hosted service, so it starts with host.StartAsync and stops in
            // OnExit.
            if (license.IsFeaturePresentEx(6)) {
                services.AddHostedService<MiotyPLMIServer>();
            }
        }

        protected override void OnExit(ExitEventArgs e) {
            if (host != null) {
                // The host is disposed after stopping, with the stop given five seconds; the wait
                // blocks, so the process does not end before the window placement is saved.
                using (host) {
                    host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
            }
            base.OnExit(e);
            WindowPlace.Save();
        }

        /// <summary>
        /// Dispatcher exceptions are marked handled and unobserved task exceptions are marked
        /// observed, so the app keeps running unless the error dialog returns false.
        /// </summary>
        private void SetupExceptionHandling() {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                DisplayUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
            };
            DispatcherUnhandledException += (s, e) => {
                DisplayUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                e.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (s, e) => {
                DisplayUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };
        }

        /// <summary>
        /// Dispatcher.Invoke shows the dialog on the UI thread, since these handlers can fire on
        /// other threads; it relies on host already being built.
        /// </summary>
        private void DisplayUnhandledException(Exception exception, string source) {
            string message = "Unhandled exception (" + source + ")";
            LogUnhandledException(host!.Services.GetRequiredService<ILogger<App>>(), exception, message);
            Current.Dispatcher.Invoke(() => {
                if (new ErrorDialog(exception, message, false).ShowDialog() == false) {
                    Shutdown();
                }
            });
        }

        [LoggerMessage(Level = LogLevel.Error, Message = "{message}")]
        private static partial void LogUnhandledException(ILogger logger, Exception exception, string message);

        private async void Application_Startup(object sender, StartupEventArgs e) {
            // Makes code-page encodings, which .NET does not include by default, available to
            // Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            CryptoLicense license = new CryptoLicense {
                ValidationKey = "<validation-key>",
                LicenseCode = Registry.GetValue(registryKeyName, "LicenseCode", null) as string
            };
            // A missing or invalid stored code falls back to the evaluation code.
            if (license.Status != LicenseStatus.Valid) {
                license.LicenseCode = "<evaluation-license-code>";
            }
            // Closing the license dialog must not end the app, so shutdown is explicit while it is
            // open.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (license.IsEvaluationLicense() || license.Status != LicenseStatus.Valid) {
                if (!new LicenseDialog(license).ShowDialog().GetValueOrDefault()) {
                    Shutdown();
                    return;
                }
            }
            // WPF makes the first window opened, here possibly the license dialog, the MainWindow;
            // it is cleared before shutdown switches to following the main window.
            MainWindow = null;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            IHostBuilder builder = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) => ConfigureServices(context.Configuration, services, license))
                .ConfigureLogging(logging => logging.AddEventLog());
            host = builder.Build();
            // The rest runs on the UI thread, which creates and shows the windows.
            await host.StartAsync().ConfigureAwait(true);
            // Installed only now because DisplayUnhandledException reads the logger from
            // host.Services.
            SetupExceptionHandling();
            MainWindow mainWindow = host.Services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            // Mioty keys are reloaded and the window shown only after the passphrase dialog
            // returns true; otherwise the app shuts down.
            if (host.Services.GetRequiredService<KeystorePassphraseDialog>().ShowDialog().GetValueOrDefault()) {
                mainWindow.ReloadMiotyKeys();
                mainWindow.Show();
            } else {
                Shutdown();
            }
        }
    }
}
