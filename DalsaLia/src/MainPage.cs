/*
 * Hosts a hybrid web view and wires native phone features around it. The constructor builds
 * managers that share one secure store and one settings object, starts the web view and subscribes
 * to SMS-code and app-link events. Once the web view reports it is initialized, cookies and cache
 * are cleared and then the JavaScript callbacks are registered. Navigation start decides whether a
 * URL stays in the app or opens in the system browser. Navigation completion injects page tweaks
 * and runs per-page hooks. Non-page responses and the share button both go through a download that
 * ends in the share sheet.
 */
using Common.Events;
using Common.Log;
using DalsaLia.Business;
using DalsaLia.Business.SmsCode;
using DalsaLia.Helpers;
using DalsaLia.Onboarding;
using DalsaLia.Settings;
using Plugin.HybridWebView.Shared;
using Plugin.HybridWebView.Shared.Delegates;
using Plugin.HybridWebView.Shared.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalsaLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        private readonly PageLocationHelper _pageLocationHelper;

        private readonly LoginManager _loginManager;

        private readonly PreferenceManager _preferenceManager;

        private readonly EnvironmentManager _environmentManager;

        private readonly ILogger _logger;

        private readonly ISmsListener _smsListener;

        private readonly SecureStoreManager _secureStoreManager;

        private readonly IAppSettings _appSettings;

        private readonly WebViewManager _webViewManager;

        public MainPage()
        {
            InitializeComponent();
            // On the very first launch the onboarding modal is pushed on the main thread; it
            // builds its own view model and uses none of the fields assigned below.
            if (VersionTracking.IsFirstLaunchEver)
            {
                ShowOnboarding(null);
            }

            // One secure store instance is shared by the settings, web view, login and environment
            // managers, so they all read the same stored data. Managers are built before the
            // managers that take them as arguments.
            _secureStoreManager = new SecureStoreManager();
            _appSettings = new AppSettings(_secureStoreManager);
            _webViewManager = new WebViewManager(HybridWebView, _appSettings, _secureStoreManager);
            _pageLocationHelper = new PageLocationHelper(_appSettings);
            _loginManager = new LoginManager(this, _secureStoreManager);
            _preferenceManager = new PreferenceManager();
            _environmentManager = new EnvironmentManager(this, _webViewManager, _secureStoreManager);
            _logger = new ConsoleLogger();
            _smsListener = new SmsListener();
            // Runs only after every manager exists, since the web view's initialized and
            // navigation events call into them.
            _webViewManager.InitWebView();
            // Both subscriptions are keyed on this page; the SMS handler fills the input only
            // while the listener started in OnNavigationCompleted is active.
            EventManager.Subscribe<string>(this, Events.SmsCodeReceived, OnSmsCodeReceived);
            EventManager.Subscribe<Uri>(this, Events.AppLinkRequestReceived, OnAppLinkRequestReceived);
        }

        /// <summary>
        /// The string parameter is never read; it lets the method be registered as the
        /// "showOnboarding" local callback and be called with null from the constructor.
        /// </summary>
        public void ShowOnboarding(string args = null)
        {
            MainThread.BeginInvokeOnMainThread(
                () => {
                    OnboardingPage onboardingPage = new OnboardingPage(new OnboardingViewModel());
                    Navigation.PushModalAsync(onboardingPage);
                });
        }

        /// <summary>
        /// Async void event handler: callbacks are added only after both clears finish, so the page
        /// cannot call them in between.
        /// </summary>
        public async void OnWebViewInitialized(object sender, EventArgs args)
        {
            await HybridWebView.ClearCookiesAsync();
            await HybridWebView.ClearCacheAsync();
            AddLocalCallbacks();
        }

        private void AddLocalCallbacks()
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.AddLocalCallbacks);
            // These names are the strings the page's JavaScript uses to reach each native handler.
            HybridWebView.AddLocalCallback("saveUsername", _loginManager.SaveUsername);
            HybridWebView.AddLocalCallback("savePassword", _loginManager.SavePassword);
            HybridWebView.AddLocalCallback("deleteCredentialsStored", _loginManager.DeleteCredentialsStored);
            HybridWebView.AddLocalCallback("showOnboarding", ShowOnboarding);
            HybridWebView.AddLocalCallback("envButtonClicked", _environmentManager.EnvButtonClicked);
        }

        private async void OnSmsCodeReceived(string message)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnSmsCodeReceived, message);
            // A code that arrives while another page is shown is logged and dropped.
            if (await _pageLocationHelper.IsOnCodeSmsPageAsync(HybridWebView))
            {
                await _loginManager.FillSmsInput(HybridWebView, message);
            }
        }

        private async void OnAppLinkRequestReceived(Uri uri)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnAppLinkRequestReceived, uri?.ToString());
            if (uri == null)
            {
                return;
            }

            // The sender BA should be configured on the env the user is loggued.
            if (uri.Host.Equals(_appSettings.Domain, StringComparison.OrdinalIgnoreCase))
            {
                string source = uri.ToString();
                // If no scheme is set, assume it's https. Else webview won't load.
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    source = new UriBuilder(uri)
                    {
                        Scheme = Uri.UriSchemeHttps,
                        Port = -1
                    }.ToString();
                }

                // The link event may not arrive on the UI thread, so the Source is set through the
                // main thread.
                MainThread.BeginInvokeOnMainThread(() => HybridWebView.Source = source);
            }
            else
            {
                // A link for any other host only raises an alert; the web view is not navigated.
                MainThread.BeginInvokeOnMainThread(() => this.DisplayAlert("Ouvrir avec", "L'application n'est pas configurée sur le même environnement que l'URL.", "Ok"));
            }
        }

        public void OnNavigationStarted(object sender, DecisionHandlerDelegate decisionHandlerDelegate)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnNavigationStarted, decisionHandlerDelegate.Uri);
            if (string.IsNullOrWhiteSpace(decisionHandlerDelegate.Uri))
            {
                return;
            }

            if (decisionHandlerDelegate.Uri.Contains("#") == false) { // Avoid loader at anchor click
                Spinner.IsVisible = true;
            }

            // Accept links on the whitelist
            bool isWhiteListedUrl = false;
            // Prefix match against each whitelisted entry; the loop keeps running after a match,
            // but the flag only ever turns true.
            foreach (string url in _appSettings.WhiteListedUrls)
            {
                if (decisionHandlerDelegate.Uri.StartsWith(url))
                {
                    isWhiteListedUrl = true;
                }
            }

            // Anything neither whitelisted nor a local file is cancelled in the web view and
            // handed to the system browser. The spinner shown above is hidden here because no
            // completion event will follow.
            if (isWhiteListedUrl == false && decisionHandlerDelegate.Uri.StartsWith("file:///") == false)
            {
                decisionHandlerDelegate.Cancel = true;
                Browser.OpenAsync(decisionHandlerDelegate.Uri);
                Spinner.IsVisible = false;
            }
        }

        protected async void OnNavigationResponseHeaders(object sender, ResponseHeadersDelegate e)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnNavigationResponseHeaders);
            // Exact, case-sensitive comparison. Any other type, for example "application/zip", is
            // downloaded and offered through the share sheet.
            if (e.MimeType != "application/pdf" && e.MimeType != "text/html" && e.MimeType != "text/plain")
            {
                await OnIosDownloadFile(e.Url);
            }
        }

        public async void OnNavigationCompleted(object sender, string url)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnNavigationCompleted, url);
            Spinner.IsVisible = false;
            // The sender is assumed to be the hybrid web view; the injections below run before any
            // page check.
            HybridWebViewControl webView = sender as HybridWebViewControl;
            await webView.InjectJavascriptAsync("document.body.classList.add('app_mobile')");
            // Relies on the loaded page defining the jQuery "$" function; it rewrites the viewport
            // meta tag to block zooming.
            await webView.InjectJavascriptAsync("$(\"meta[name='viewport']\").attr('content', 'user-scalable=no, initial-scale=1, maximum-scale=1, minimum-scale=1, width=device-width, height=device-height, target-densitydpi=device-dpi');");
            await _environmentManager.OnPageLoaded();
            // The three page checks are independent, so every matching hook runs in order.
            if (await _pageLocationHelper.IsOnLoginPageAsync(webView))
            {
                await _loginManager.OnLoginPageLoaded(webView);
            }

            if (await _pageLocationHelper.IsOnCodeSmsPageAsync(webView))
            {
                // Starting the listener here is what later makes OnSmsCodeReceived fire for this
                // page.
                _smsListener.StartListening();
                await _loginManager.OnCodeSMSPageLoaded();
            }

            // Unlike the two checks above, this one is decided from the URL alone without querying
            // the web view.
            if (_pageLocationHelper.IsOnChangePasswordPage(url))
            {
                await _preferenceManager.OnChangePasswordPageLoaded(webView);
            }
        }

        /// <summary>
        /// Errors are only logged and the spinner is cleared; no retry or message is shown.
        /// </summary>
        public async void OnNavigationError(object sender, int code)
        {
            _logger.Error(LogClassEnum.MainPage, LogFunctionEnum.OnNavigationError, $"Code : {code}");
            Spinner.IsVisible = false;
        }

        /// <summary>
        /// Returning true consumes the hardware back press after web history steps back; false lets
        /// the platform handle it.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnBackButtonPressed);
            if (HybridWebView.CanGoBack)
            {
                HybridWebView.GoBack();
                return true;
            }

            return false;
        }

        /// <summary>
        /// iOS toolbar version of back navigation; it is ignored when there is no history.
        /// </summary>
        protected void OnIosBackButtonPressed(object sender, EventArgs e)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnIosBackButtonPressed);
            if (HybridWebView.CanGoBack)
            {
                HybridWebView.GoBack();
            }
        }

        protected void OnIosForwardButtonPressed(object sender, EventArgs e)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnIosForwardButtonPressed);
            if (HybridWebView.CanGoForward)
            {
                HybridWebView.GoForward();
            }
        }

        protected async void OnIosShareButtonPressed(object sender, EventArgs e)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnIosShareButtonPressed);
            // Sharing the current page goes through the same download path used for non-page
            // responses.
            await OnIosDownloadFile(HybridWebView.CurrentUrl);
        }

        protected async Task OnIosDownloadFile(string url)
        {
            _logger.Info(LogClassEnum.MainPage, LogFunctionEnum.OnIosDownloadFile);

            Spinner.IsVisible = true;
            // A null result ends the flow with an alert and the spinner hidden.
            DownloadedFile file = await HybridWebView.DownloadFile(url);
            if (file == null)
            {
                Spinner.IsVisible = false;
                await DisplayAlert("Partage", "Partage ou téléchargement impossible pour ce fichier.", "Ok");
                return;
            }

            // GetFileName removes any directory part, so "a/b/report.pdf" becomes "report.pdf" and
            // the write stays inside the cache directory. A null name becomes empty and is
            // rejected, as are "." and "..".
            string baseName = Path.GetFileName(file.Filename ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName) || baseName == "." || baseName == "..")
            {
                Spinner.IsVisible = false;
                await DisplayAlert("Partage", "Partage ou téléchargement impossible pour ce fichier.", "Ok");
                return;
            }

            string fileName = Path.Combine(FileSystem.CacheDirectory, baseName);
            // Overwrites any cached file with the same name. The share title below keeps the
            // unstripped Filename.
            File.WriteAllBytes(fileName, file.Data);
            ShareFileRequest shareFileRequest = new ShareFileRequest
            {
                Title = file.Filename,
                File = new ShareFile(fileName, file.ContentType)
            };

            // On iPad the sheet is anchored to the share button's absolute bounds converted to a
            // system rectangle.
            if (Device.RuntimePlatform == Device.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                // iPads require the x,y,width,height of the sharing origin
                Rectangle absoluteRect = ViewHelper.GetAbsoluteBounds(ShareButton);
                shareFileRequest.PresentationSourceBounds = ViewHelper.ToSystemRectangle(absoluteRect);
            }

            // The spinner is hidden before the share sheet is awaited so it does not stay visible
            // behind the sheet.
            Spinner.IsVisible = false;
            await Share.RequestAsync(shareFileRequest);
        }
    }
}
