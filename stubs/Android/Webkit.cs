// Stand-in for Android's web view (Android.Webkit): the page is handed to Debian's Chromium through
// PuppeteerSharp, and the view calls its WebViewClient, WebChromeClient, download listener and
// JavaScript interfaces the way Android does, on the main looper. *.portal.example goes to the
// setting PORTAL, every other host nowhere; file:///android_asset/ is the head's Assets folder.
using Android.App;
using Android.Content;
using Java.Interop;
using PuppeteerSharp;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Android.Webkit
{
    internal static class Portal
    {
        internal static string Address => Environment.GetEnvironmentVariable("PORTAL") is string address && address != "" ? address : "127.0.0.1:8443";

        /// <summary>
        /// An HTTP handler that reaches the portal as the phone's network does.
        /// </summary>
        internal static SocketsHttpHandler Handler() => new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true },
            ConnectCallback = async (context, token) =>
            {
                if (!context.DnsEndPoint.Host.EndsWith(".portal.example"))
                {
                    throw new HttpRequestException($"{context.DnsEndPoint.Host} can't be reached from the phone");
                }
                var portal = new System.Uri("tcp://" + Address);
                var socket = new Socket(SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                await socket.ConnectAsync(portal.Host, portal.Port, token);
                return new NetworkStream(socket, true);
            }
        };
    }

    internal static class Chromium
    {
        private static readonly Lazy<Task<IPage>> _page = new Lazy<Task<IPage>>(StartAsync);
        private static IBrowser _browser;

        internal static Task<IPage> Page => _page.Value;

        internal static string UserAgent { get; private set; }

        private static async Task<IPage> StartAsync()
        {
            try
            {
                _browser = await Puppeteer.LaunchAsync(new LaunchOptions
                {
                    Headless = true,
                    ExecutablePath = Environment.GetEnvironmentVariable("CHROMIUM") is string path && path != "" ? path : "/usr/lib/chromium/chromium",
                    AcceptInsecureCerts = true,
                    UserDataDir = PhoneData.Folder("webview"),
                    DefaultViewport = new ViewPortOptions { Width = 412, Height = 860 },
                    Args = new[]
                    {
                        "--no-sandbox", "--disable-gpu", "--ignore-certificate-errors", "--disable-background-networking",
                        "--disable-component-update", "--disable-sync", "--no-first-run", "--disable-features=BackForwardCache",
                        $"--host-resolver-rules=\"MAP *.portal.example {Portal.Address}, MAP * ~NOTFOUND\""
                    }
                });
                UserAgent = await _browser.GetUserAgentAsync();
                return (await _browser.PagesAsync())[0];
            }
            catch (Exception e)
            {
                Console.WriteLine($"[crash] the web view's Chromium did not start: {e.Message}");
                throw;
            }
        }

        internal static void Close() => _browser?.CloseAsync().Wait(5000);
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }

        bool IsForMainFrame { get; }
    }

    public enum ClientError
    {
        Unknown = -1,
        HostLookup = -2,
        Connect = -6,
        Timeout = -8
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError errorCode) => ErrorCode = errorCode;

        public ClientError ErrorCode { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

        public abstract class FileChooserParams : Java.Lang.Object
        {
            public abstract Intent CreateIntent();

            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data) =>
                resultCode == (int)Result.Ok && data?.Data != null ? new[] { data.Data } : null;
        }
    }

    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        public void RemoveAllCookies(IValueCallback callback) => Task.Run(async () =>
        {
            try
            {
                await (await Chromium.Page).Client.SendAsync("Network.clearBrowserCookies");
            }
            finally
            {
                // The callback always gets the string "true", even when clearing failed. Android
                // hands a Boolean telling whether any cookies were removed.
                MainLoop.Post(() => callback?.OnReceiveValue(new Java.Lang.String("true")));
            }
        });
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>
        /// The system's table (Debian's mime.types): type, then its extensions.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> _extensions = new Lazy<Dictionary<string, string>>(() => File.ReadLines("/etc/mime.types")
            .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length > 1 && !fields[0].StartsWith("#"))
            .GroupBy(fields => fields[0])
            .ToDictionary(group => group.Key, group => group.First()[1]));

        public string GetExtensionFromMimeType(string mimeType) =>
            mimeType != null && _extensions.Value.TryGetValue(mimeType, out string extension) ? extension : null;
    }

    public class WebView : Android.Views.View
    {
        private const string AndroidAssets = "file:///android_asset/";
        private static readonly string AssetsUrl = new System.Uri(Path.Combine(AppContext.BaseDirectory, "Assets") + "/").AbsoluteUri;

        private readonly object _queueLock = new object();
        private Task _queue;
        private WebViewClient _client;
        private WebChromeClient _chromeClient;
        private FileChooserCallback _chooserCallback;
        private IDownloadListener _downloadListener;
        private volatile bool _appNavigation;
        private bool _canGoBack;
        private bool _canGoForward;

        public WebView(Context context) : base(context)
        {
            Shown = this;
            _queue = Chromium.Page.ContinueWith(page => Attach(page.Result)).Unwrap();
        }

        /// <summary>
        /// The web view on the phone's screen, for the user's taps.
        /// </summary>
        internal static WebView Shown { get; private set; }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client) => _client = client;

        public void SetWebChromeClient(WebChromeClient client) => _chromeClient = client;

        public void SetDownloadListener(IDownloadListener listener) => _downloadListener = listener;

        public bool CanGoBack() => _canGoBack;

        public bool CanGoForward() => _canGoForward;

        /// <summary>
        /// The app's own loads: no ShouldOverrideUrlLoading for them, as on Android.
        /// </summary>
        public void LoadUrl(string url) => Navigate(async page =>
        {
            await page.SetJavaScriptEnabledAsync(Settings.JavaScriptEnabled);
            await page.GoToAsync(url.StartsWith(AndroidAssets) ? AssetsUrl + url.Substring(AndroidAssets.Length) : url);
        });

        public void GoBack() => Navigate(page => page.GoBackAsync());

        public void GoForward() => Navigate(page => page.GoForwardAsync());

        /// <summary>
        /// The includeDiskFiles argument is ignored, so the whole browser cache is cleared either
        /// way. Android clears only the in-memory cache when it is false.
        /// </summary>
        public void ClearCache(bool includeDiskFiles) => Enqueue(page => page.Client.SendAsync("Network.clearBrowserCache"));

        /// <summary>
        /// Hands back the JSON text of the script's last value ("null" when it fails).
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => Enqueue(async page =>
        {
            string json;
            try
            {
                json = await page.EvaluateExpressionAsync<string>($"(() => {{ let v; try {{ v = (0, eval)({JsonSerializer.Serialize(script)}); }} catch (e) {{ return 'null'; }} try {{ return JSON.stringify(v) ?? 'null'; }} catch (e) {{ return '{{}}'; }} }})()");
            }
            catch (Exception)
            {
                json = "null";
            }
            MainLoop.Post(() => resultCallback?.OnReceiveValue(new Java.Lang.String(json)));
        });

        /// <summary>
        /// Exposes the object's [JavascriptInterface] methods to every page as window.name.method;
        /// the page's calls reach them on another thread than the main one, as on Android.
        /// </summary>
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => Enqueue(async page =>
        {
            var members = new List<string>();
            foreach (MethodInfo method in obj.GetType().GetMethods().Where(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null))
            {
                string export = method.GetCustomAttribute<ExportAttribute>()?.Name ?? method.Name;
                string binding = $"__{name}_{export}";
                await page.ExposeFunctionAsync(binding, (string argument) => method.Invoke(obj, new object[] { argument }) ?? true);
                // The page's wrapper passes on only the first argument, turned into a string, and
                // gives the page nothing back. On Android every argument reaches the Java method,
                // and the page receives its return value.
                members.Add($"{export}: (a) => {{ window.{binding}(a == null ? null : String(a)); }}");
            }
            string define = $"window.{name} = {{ {string.Join(", ", members)} }};";
            await page.EvaluateExpressionOnNewDocumentAsync(define);
            // The object appears on the current page at once. Android's injected objects show up
            // only after the page is next loaded.
            await page.EvaluateExpressionAsync(define);
        });

        #region The phone's user

        internal void Tap(string selector) => Enqueue(page => page.ClickAsync(selector), true);

        internal void Type(string selector, string text) => Enqueue(page => page.TypeAsync(selector, text), true);

        internal void Shot(string file) => Enqueue(page => page.ScreenshotAsync(file), true);

        #endregion

        private void Navigate(Func<IPage, Task> navigation) => Enqueue(async page =>
        {
            _appNavigation = true;
            try
            {
                await navigation(page);
            }
            catch (Exception)
            {
                // A failed load reaches the client through OnReceivedError.
            }
            finally
            {
                _appNavigation = false;
            }
        });

        /// <summary>
        /// Chromium's work is done in order, each piece after the one before.
        /// </summary>
        private void Enqueue(Func<IPage, Task> work, bool report = false)
        {
            lock (_queueLock)
            {
                _queue = _queue.ContinueWith(async previous =>
                {
                    try
                    {
                        await work(await Chromium.Page);
                    }
                    catch (Exception e) when (report)
                    {
                        Console.WriteLine($"[phone] {e.Message}");
                    }
                    catch (Exception)
                    {
                    }
                }).Unwrap();
            }
        }

        private async Task Attach(IPage page)
        {
            await page.Client.SendAsync("Browser.setDownloadBehavior", new { behavior = "deny" });
            await page.SetRequestInterceptionAsync(true);
            page.Request += (sender, e) => OnRequest(e.Request);
            page.Response += (sender, e) => OnResponse(e.Response);
            page.RequestFailed += (sender, e) => OnRequestFailed(e.Request);
            page.Load += (sender, e) => OnLoad(page);
            WatchFileChooser(page);
        }

        private static bool IsMainFrameNavigation(IRequest request) => request.IsNavigationRequest && request.Frame?.ParentFrame == null;

        private static string ToAndroid(string url) => url.StartsWith(AssetsUrl) ? AndroidAssets + url.Substring(AssetsUrl.Length) : url;

        private static Task<T> OnMainLoop<T>(Func<T> call)
        {
            var result = new TaskCompletionSource<T>();
            MainLoop.Post(() =>
            {
                try
                {
                    result.SetResult(call());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            return result.Task;
        }

        /// <summary>
        /// Asks the client before the page itself navigates with GET (links, scripts, redirects).
        /// </summary>
        private async void OnRequest(IRequest request)
        {
            bool cancel = false;
            try
            {
                if (!_appNavigation && _client != null && IsMainFrameNavigation(request) && request.Method == HttpMethod.Get)
                {
                    cancel = await OnMainLoop(() => _client.ShouldOverrideUrlLoading(this, new WebResourceRequest(ToAndroid(request.Url))));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[crash] {e}");
            }

            try
            {
                await (cancel ? request.AbortAsync(RequestAbortErrorCode.Aborted) : request.ContinueAsync());
            }
            catch (Exception)
            {
                // The page went away meanwhile.
            }
        }

        /// <summary>
        /// An attachment is not shown: it goes to the download listener.
        /// </summary>
        private void OnResponse(IResponse response)
        {
            string Header(string name) => response.Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

            string disposition = Header("content-disposition");
            if (!IsMainFrameNavigation(response.Request) || disposition == null || !disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string mimeType = Header("content-type")?.Split(';')[0].Trim();
            long.TryParse(Header("content-length"), out long length);
            MainLoop.Post(() => _downloadListener?.OnDownloadStart(response.Url, Chromium.UserAgent, disposition, mimeType, length));
        }

        private void OnRequestFailed(IRequest request)
        {
            // Cancelled loads and downloads end as aborted: Android reports neither.
            if (!IsMainFrameNavigation(request) || request.FailureText == "net::ERR_ABORTED")
            {
                return;
            }
            ClientError code = request.FailureText switch
            {
                "net::ERR_NAME_NOT_RESOLVED" => ClientError.HostLookup,
                "net::ERR_CONNECTION_REFUSED" => ClientError.Connect,
                "net::ERR_TIMED_OUT" => ClientError.Timeout,
                _ => ClientError.Unknown
            };
            var error = new WebResourceError(code);
            MainLoop.Post(() => _client?.OnReceivedError(this, new WebResourceRequest(ToAndroid(request.Url)), error));
        }

        private async void OnLoad(IPage page)
        {
            string url = page.Url;
            if (url.StartsWith("chrome-error:"))
            {
                return;
            }
            try
            {
                JsonElement history = (await page.Client.SendAsync("Page.getNavigationHistory")).Value;
                int index = history.GetProperty("currentIndex").GetInt32();
                JsonElement entries = history.GetProperty("entries");
                int count = entries.GetArrayLength();

                // Chromium's first entry is its own blank page; Android's history starts empty.
                int first = entries[0].GetProperty("url").GetString() == "about:blank" ? 1 : 0;
                MainLoop.Post(() =>
                {
                    _canGoBack = index > first;
                    _canGoForward = index < count - 1;
                    Url = ToAndroid(url);
                    _client?.OnPageFinished(this, Url);
                });
            }
            catch (Exception)
            {
                // The page went away meanwhile.
            }
        }

        /// <summary>
        /// A file input opened by the page goes to the chrome client; the files it hands back are
        /// set on the input, none cancels it. As on Android, no other chooser opens while the
        /// client has not answered the last one.
        /// </summary>
        private async void WatchFileChooser(IPage page)
        {
            while (true)
            {
                FileChooser chooser;
                try
                {
                    chooser = await page.WaitForFileChooserAsync(new WaitForOptions { Timeout = 0 });
                }
                catch (Exception)
                {
                    return;
                }
                MainLoop.Post(() =>
                {
                    if (_chooserCallback?.Answered == false)
                    {
                        _ = chooser.CancelAsync();
                        return;
                    }
                    _chooserCallback = new FileChooserCallback(chooser);
                    if (_chromeClient?.OnShowFileChooser(this, _chooserCallback, new ChooserParams()) != true)
                    {
                        _chooserCallback = null;
                        _ = chooser.CancelAsync();
                    }
                });
            }
        }

        private class WebResourceRequest : IWebResourceRequest
        {
            public WebResourceRequest(string url) => Url = Android.Net.Uri.Parse(url);

            public Android.Net.Uri Url { get; }

            public bool IsForMainFrame => true;
        }

        private class ChooserParams : WebChromeClient.FileChooserParams
        {
            public override Intent CreateIntent() => new Intent(Intent.ActionGetContent).SetType("*/*");
        }

        private class FileChooserCallback : Java.Lang.Object, IValueCallback
        {
            private readonly FileChooser _chooser;

            public FileChooserCallback(FileChooser chooser) => _chooser = chooser;

            public bool Answered { get; private set; }

            public void OnReceiveValue(Java.Lang.Object value)
            {
                Answered = true;
                string[] files = (value as Java.Lang.ObjectArray)?.Items.Select(uri => new System.Uri(uri.ToString()).LocalPath).ToArray();
                _ = files?.Length > 0 ? _chooser.AcceptAsync(files) : _chooser.CancelAsync();
            }
        }
    }
}
