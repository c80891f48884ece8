/*
 * Starts the desktop client. It reads appsettings.json and registers settings, auth, activation,
 * windows and the typed API clients in a container. It then uses a named mutex to keep one running
 * instance. A later instance only forwards its first command-line argument over a named pipe and
 * exits. The first instance registers the URL scheme, routes launch and piped URLs to
 * DesktopActivationService, tries to restore the stored session and shows LoginWindow as a dialog
 * when nobody is signed in; only then does MainWindow open.
 */
using Auth0.OidcClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using ZalvaNex.WindowsClient.ApiClients;
using ZalvaNex.WindowsClient.Services;
using ZalvaNex.WindowsClient.Settings;
using ZalvaNex.WindowsClient.ViewModels;
using System;
using System.Threading;
using System.Windows;

namespace ZalvaNex.WindowsClient
{
    public partial class App : Application
    {
        public static IServiceProvider Services { get; private set; } = null!;
        public static IConfiguration Configuration { get; private set; } = null!;

        /// <summary>
        /// Held in a static field for the process lifetime; with initiallyOwned true the first
        /// instance owns the named mutex, so any later launch gets createdNew false.
        /// </summary>
        private static Mutex? _mutex;
        private static bool _isFirstInstance;
        private const string MutexName = "zalvanex-single-instance";
        private LoginWindow? _login;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

            //Close the application when the login window closes even if the app is not fully loaded yet
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Configuration = builder.Build();

            var services = new ServiceCollection();

            services.Configure<Auth0Settings>(Configuration.GetSection("Auth0"));
            services.Configure<AppSettings>(Configuration.GetSection("App"));

            services.AddSingleton<ICredentialStorage, CredentialStorage>();
            services.AddSingleton<SystemAuthBrowser>();

            // Auth0 client with system browser login
            services.AddSingleton<IAuth0Client, DesktopAuth0Client>();

            // Services
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<NamedPipeService>();
            // The activation service is handed CompleteCallback of the SystemAuthBrowser
            // singleton, the same instance LoginWindow receives, so URLs it handles reach that
            // browser.
            services.AddSingleton<DesktopActivationService>(sp =>
                new DesktopActivationService(sp.GetRequiredService<SystemAuthBrowser>().CompleteCallback));

            // ViewModels
            services.AddSingleton<MainViewModel>();

            // Windows
            services.AddTransient<MainWindow>();
            services.AddTransient<LoginWindow>();

            // HTTP clients. BearerTokenHandler attaches the stored access token.
            services.AddTransient<BearerTokenHandler>();

            services
                .AddHttpClient<TopicClient>()
                .AddHttpMessageHandler<BearerTokenHandler>()
                .AddTypedClient((http, sp) =>
                {
                    // ApiUrl is read when the client is resolved, not at startup; a missing or
                    // malformed value makes new Uri throw at that point.
                    var baseUrl = sp.GetRequiredService<IOptions<AppSettings>>().Value.ApiUrl;
                    http.BaseAddress = new Uri(baseUrl);
                    return new TopicClient(baseUrl, http);
                });

            services
                .AddHttpClient<UserClient>()
                .AddHttpMessageHandler<BearerTokenHandler>()
                .AddTypedClient((http, sp) =>
                    new UserClient(sp.GetRequiredService<IOptions<AppSettings>>().Value.ApiUrl, http));

            services
                .AddHttpClient<StreamPublishClient>()
                .AddHttpMessageHandler<BearerTokenHandler>()
                .AddTypedClient((http, sp) =>
                    new StreamPublishClient(sp.GetRequiredService<IOptions<AppSettings>>().Value.ApiUrl, http));

            // The container is built before the single-instance check, so a second instance builds
            // it too but only uses the static pipe sender.
            Services = services.BuildServiceProvider();

            _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
            _isFirstInstance = createdNew;

            if (!_isFirstInstance)
            {
                // A login callback launched this extra instance; hand its URI to
                // the running instance instead of showing a second login window.
                if (e.Args.Length > 0 && !NamedPipeService.SendToMainInstance(e.Args[0]))
                {
                    MessageBox.Show(
                        "Could not contact the running ZalvaNex Capture Studio. Please try again.",
                        "Could not open ZalvaNex Capture Studio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // Shutdown must be called explicitly because ShutdownMode is OnExplicitShutdown;
                // without it the process would keep running with no window. With no argument the
                // extra instance exits silently.
                Shutdown();
                return;
            }

            DesktopActivationService.RegisterUrlScheme();
            var activation = Services.GetRequiredService<DesktopActivationService>();
            activation.TopicRequested += () =>
            {
                if (_login?.IsVisible == true)
                {
                    if (_login.WindowState == WindowState.Minimized)
                    {
                        _login.WindowState = WindowState.Normal;
                    }

                    _login.Activate();
                }
            };

            var pipe = Services.GetRequiredService<NamedPipeService>();

            // URLs forwarded by later instances take the same HandleUrl path as this instance's
            // own launch argument below.
            pipe.UrlReceived += url => activation.HandleUrl(url);

            Exit += (_, _) => pipe.Dispose();

            if (e.Args.Length > 0)
            {
                activation.HandleUrl(e.Args[0]);
            }

            var authService = Services.GetRequiredService<IAuthService>();
            // A failure here is swallowed; IsLoggedIn then decides whether the login dialog is
            // needed.
            try
            {
                await authService.Initialize();
            }
            catch (Exception)
            {
                // Offline or during a token-server outage the stored session can't be restored;
                // the login window below offers sign-in instead.
            }

            if (!authService.IsLoggedIn())
            {
                _login = Services.GetRequiredService<LoginWindow>();
                // ShowDialog returns true only when LoginWindow sets DialogResult after sign-in;
                // closing the dialog any other way ends the app.
                if (_login.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            // Restore default shutdown behaviour for the main window lifecycle
            var mainWindow = Services.GetRequiredService<MainWindow>();
            // WPF makes the first window instantiated the MainWindow, which is LoginWindow when it
            // was shown. MainWindow is therefore assigned before switching to OnMainWindowClose;
            // otherwise the mode would track an already closed window.
            Current.MainWindow = mainWindow;
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
