/*
 * Backs HybridWebViewControl with an Android WebView. When an element arrives, the web view is
 * made once, the control's request delegates are pointed at methods here and Source is loaded; a
 * later Source change loads again. Page scripts reach the control through functions that
 * DefineLocalCallback adds, which call the bridge registered under BridgeName. Downloads go to the
 * system DownloadManager, whose latest id is kept for the download-complete receiver.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Webkit;
using Plugin.HybridWebView.Droid;
using Plugin.HybridWebView.Shared;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(HybridWebViewControl), typeof(HybridWebViewRenderer))]

namespace Plugin.HybridWebView.Droid
{
    /// <summary>
    /// Gives the control its Android web view and serves the control's requests on it.
    /// </summary>
    public class HybridWebViewRenderer : ViewRenderer<HybridWebViewControl, Android.Webkit.WebView>, IDownloadListener
    {
        /// <summary>
        /// The page calls the local callbacks through this object.
        /// </summary>
        internal const string BridgeName = "hybridWebViewBridge";

        /// <summary>
        /// The download started last; the broadcast receiver opens only that one.
        /// </summary>
        public long DownloadRequestId { get; private set; }

        public HybridWebViewRenderer(Context context) : base(context)
        {
        }

        #region Element

        protected override void OnElementChanged(ElementChangedEventArgs<HybridWebViewControl> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                // Clearing the old element's delegates keeps it from driving this web view once it
                // is swapped out.
                e.OldElement.OnJavascriptInjectionRequest = null;
                e.OldElement.OnLocalCallbackAdded = null;
                e.OldElement.OnClearCookiesRequest = null;
                e.OldElement.OnClearCacheRequest = null;
                e.OldElement.OnBackRequest = null;
                e.OldElement.OnForwardRequest = null;
            }

            // A null new element only detaches; the web view is kept.
            if (e.NewElement == null)
            {
                return;
            }

            // The web view is made once per renderer, so a later element reuses it along with its
            // history.
            if (Control == null)
            {
                SetNativeControl(CreateWebView());
            }

            e.NewElement.OnJavascriptInjectionRequest = InjectJavascriptAsync;
            e.NewElement.OnLocalCallbackAdded = DefineLocalCallback;
            e.NewElement.OnClearCookiesRequest = ClearCookiesAsync;
            e.NewElement.OnClearCacheRequest = ClearCacheAsync;
            e.NewElement.OnBackRequest = Control.GoBack;
            e.NewElement.OnForwardRequest = Control.GoForward;
            // The element hears that its web view is ready before the first page is requested.
            e.NewElement.HandleWebViewInitialized();
            LoadSource();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == HybridWebViewControl.SourceProperty.PropertyName)
            {
                LoadSource();
            }
        }

        #endregion

        #region Web view

        private Android.Webkit.WebView CreateWebView()
        {
            var webView = new Android.Webkit.WebView(Context);
            // JavaScript must run for the functions DefineLocalCallback adds and for injected
            // scripts.
            webView.Settings.JavaScriptEnabled = true;
            webView.SetWebViewClient(new HybridWebViewClient(this));
            webView.SetWebChromeClient(new HybridWebViewChromeClient(this, Context));
            webView.SetDownloadListener(this);
            webView.AddJavascriptInterface(new HybridWebViewBridge(this), BridgeName);
            Context.RegisterReceiver(new HybridWebViewBroadcastReceiver(this), new IntentFilter(DownloadManager.ActionDownloadComplete));
            return webView;
        }

        private void LoadSource()
        {
            // With no element the source is null, so the IsNullOrEmpty test returns before Element
            // is touched; an empty Source leaves the current page.
            string source = Element?.Source;

            // The page's handlers may refuse the address, as for a link.
            if (string.IsNullOrEmpty(source) || Element.HandleNavigationStarted(source))
            {
                return;
            }

            // LoadUrl does not go through the client's ShouldOverrideUrlLoading, which is why the
            // handlers are asked above.
            Control.LoadUrl(source);
        }

        /// <summary>
        /// Makes the callback a global function of the current page.
        /// </summary>
        internal void DefineLocalCallback(string name)
        {
            // For name onSave this defines function onSave(data), which sends
            // {"action":"onSave","data":data} as a JSON string to invokeAction; the doubled braces
            // are C# escapes. Before a web view exists nothing happens.
            Control?.EvaluateJavascript($"function {name}(data) {{ {BridgeName}.invokeAction(JSON.stringify({{ action: '{name}', data: data }})); }}", null);
        }

        internal void ShowErrorPage()
        {
            Control.LoadUrl("file:///android_asset/" + Element.LocalErrorPagePath);
        }

        private Task<string> InjectJavascriptAsync(string js)
        {
            var result = new TaskCompletionSource<string>();
            // The web view reports the result as JSON text, so a string result arrives in quotes.
            Control.EvaluateJavascript(js, new ValueCallback(value => result.TrySetResult(value?.ToString())));
            return result.Task;
        }

        private Task ClearCookiesAsync()
        {
            var result = new TaskCompletionSource<bool>();
            // The task completes once removal ends, whatever boolean the web view reports.
            CookieManager.Instance.RemoveAllCookies(new ValueCallback(value => result.TrySetResult(true)));
            return result.Task;
        }

        private Task ClearCacheAsync()
        {
            Control.ClearCache(true);
            return Task.CompletedTask;
        }

        #endregion

        #region Download

        /// <summary>
        /// Only the URL and MIME type are used; each call replaces DownloadRequestId, so an earlier
        /// download still running no longer matches it.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            var request = new DownloadManager.Request(Android.Net.Uri.Parse(url));
            request.SetMimeType(mimetype);

            var downloadManager = (DownloadManager)Context.GetSystemService(Context.DownloadService);
            DownloadRequestId = downloadManager.Enqueue(request);
        }

        #endregion
    }
}
