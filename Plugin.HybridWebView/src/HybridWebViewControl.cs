/*
 * Presents a web view to shared Xamarin.Forms code. Bindable properties and public events face the
 * app, while the internal delegates (script injection, cookie and cache clearing, back and
 * forward, callback added) are filled in by a platform renderer that does the native work. The
 * renderer reports back through the internal Handle methods, which raise the public events;
 * HandleNavigationStarted also returns whether a handler cancelled the navigation. Local callbacks
 * are kept by name in a dictionary, which the Android client reads after each finished page to
 * define them again, and HandleScriptReceived dispatches page messages to them by name. Public
 * methods that need the renderer give null or a completed task while no delegate is set.
 */
using Plugin.HybridWebView.Shared.Delegates;
using Plugin.HybridWebView.Shared.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Plugin.HybridWebView.Shared
{
    /// <summary>
    /// The web view as the shared code sees it. The platform renderer attached to it does the
    /// native work through the internal requests below, so the control holds no platform type.
    /// </summary>
    public class HybridWebViewControl : View
    {
        #region Bindable property(ies)

        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(string), typeof(HybridWebViewControl));

        public static readonly BindableProperty LocalErrorPagePathProperty = BindableProperty.Create(nameof(LocalErrorPagePath), typeof(string), typeof(HybridWebViewControl));

        public static readonly BindableProperty AllowsBackForwardNavigationGesturesProperty = BindableProperty.Create(nameof(AllowsBackForwardNavigationGestures), typeof(bool), typeof(HybridWebViewControl), false);

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public string LocalErrorPagePath
        {
            get => (string)GetValue(LocalErrorPagePathProperty);
            set => SetValue(LocalErrorPagePathProperty, value);
        }

        public bool AllowsBackForwardNavigationGestures
        {
            get => (bool)GetValue(AllowsBackForwardNavigationGesturesProperty);
            set => SetValue(AllowsBackForwardNavigationGesturesProperty, value);
        }

        /// <summary>
        /// The Android client sets these three after each finished page from the native view, so
        /// app code can read them but not set them.
        /// </summary>
        public string CurrentUrl { get; internal set; }

        public bool CanGoBack { get; internal set; }

        public bool CanGoForward { get; internal set; }

        #endregion

        #region Event(s)

        public event EventHandler OnWebViewInitialized;

        public event EventHandler<DecisionHandlerDelegate> OnNavigationStarted;

        /// <summary>
        /// Raised by the iOS renderer only; Android hands downloads to its download listener.
        /// </summary>
#pragma warning disable CS0067
        public event EventHandler<ResponseHeadersDelegate> OnNavigationResponseHeaders;
#pragma warning restore CS0067

        public event EventHandler<string> OnNavigationCompleted;

        public event EventHandler<int> OnNavigationError;

        #endregion

        #region Renderer request(s)

        /// <summary>
        /// Keyed by function name, and filled even while no renderer is attached, so every name
        /// registered so far is defined again once a page finishes loading.
        /// </summary>
        internal Dictionary<string, Action<string>> LocalRegisteredCallbacks { get; } = new Dictionary<string, Action<string>>();

        internal Func<string, Task<string>> OnJavascriptInjectionRequest { get; set; }

        /// <summary>
        /// Called for each newly added name; while it is null, the name only waits in the
        /// dictionary until the next finished page.
        /// </summary>
        internal Action<string> OnLocalCallbackAdded { get; set; }

        internal Func<Task> OnClearCookiesRequest { get; set; }

        internal Func<Task> OnClearCacheRequest { get; set; }

        internal Action OnBackRequest { get; set; }

        internal Action OnForwardRequest { get; set; }

        #endregion

        #region Public method(s)

        /// <summary>
        /// Makes the action callable from the page as a global function of that name.
        /// </summary>
        public void AddLocalCallback(string functionName, Action<string> action)
        {
            // Indexer assignment, not Add, so registering the same name twice replaces the earlier
            // action instead of throwing.
            LocalRegisteredCallbacks[functionName] = action;
            OnLocalCallbackAdded?.Invoke(functionName);
        }

        /// <summary>
        /// Gives the JSON text of the script's last value, or null while no renderer is attached.
        /// </summary>
        public Task<string> InjectJavascriptAsync(string js) => OnJavascriptInjectionRequest?.Invoke(js) ?? Task.FromResult<string>(null);

        /// <summary>
        /// With no renderer attached, these complete at once and clear nothing; GoBack and
        /// GoForward below likewise do nothing.
        /// </summary>
        public Task ClearCookiesAsync() => OnClearCookiesRequest?.Invoke() ?? Task.CompletedTask;

        public Task ClearCacheAsync() => OnClearCacheRequest?.Invoke() ?? Task.CompletedTask;

        public void GoBack() => OnBackRequest?.Invoke();

        public void GoForward() => OnForwardRequest?.Invoke();

        /// <summary>
        /// Fetches the file itself; null when the download fails.
        /// </summary>
        public async Task<DownloadedFile> DownloadFile(string url)
        {
            try
            {
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url))
                {
                    // A non-success status throws here and, through the catch below, gives null,
                    // just like a network failure.
                    response.EnsureSuccessStatusCode();
                    var disposition = response.Content.Headers.ContentDisposition;
                    return new DownloadedFile
                    {
                        Filename = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"') ?? System.IO.Path.GetFileName(new Uri(url).LocalPath),
                        Data = await response.Content.ReadAsByteArrayAsync(),
                        ContentType = response.Content.Headers.ContentType?.MediaType
                    };
                }
            }
            catch (Exception)
            {
                // Every exception, including a malformed URL thrown by new Uri, ends here, so null
                // stands for every kind of failure alike.
                return null;
            }
        }

        #endregion

        #region Renderer notification(s)

        internal void HandleWebViewInitialized() => OnWebViewInitialized?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Asks the page's handlers; true when one of them cancelled the navigation.
        /// </summary>
        internal bool HandleNavigationStarted(string uri)
        {
            // Cancel starts false, so with no subscriber the navigation goes ahead; all
            // subscribers share this one object, so the last value written wins, and the Android
            // client returns it from ShouldOverrideUrlLoading.
            var decision = new DecisionHandlerDelegate { Uri = uri };
            OnNavigationStarted?.Invoke(this, decision);
            return decision.Cancel;
        }

        internal void HandleNavigationCompleted(string url) => OnNavigationCompleted?.Invoke(this, url);

        internal void HandleNavigationError(int code) => OnNavigationError?.Invoke(this, code);

        internal void HandleScriptReceived(string name, string data)
        {
            // A message naming an unregistered function is dropped; the Android bridge calls this
            // on the main thread with data as a string, raw JSON text or null.
            if (LocalRegisteredCallbacks.TryGetValue(name, out Action<string> action))
            {
                action(data);
            }
        }

        #endregion
    }
}
