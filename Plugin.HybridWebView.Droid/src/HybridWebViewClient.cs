using System;
using Android.Webkit;

namespace Plugin.HybridWebView.Droid
{
    /// <summary>
    /// Tells the control where the page goes: asks before a navigation, reports each finished page
    /// and shows the local error page when the main frame fails.
    /// </summary>
    public class HybridWebViewClient : WebViewClient
    {
        private readonly WeakReference<HybridWebViewRenderer> _reference;

        public HybridWebViewClient(HybridWebViewRenderer renderer)
        {
            _reference = new WeakReference<HybridWebViewRenderer>(renderer);
        }

        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
        {
            if (!_reference.TryGetTarget(out HybridWebViewRenderer renderer) || renderer.Element == null)
            {
                return false;
            }

            return renderer.Element.HandleNavigationStarted(request.Url.ToString());
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            if (!_reference.TryGetTarget(out HybridWebViewRenderer renderer) || renderer.Element == null)
            {
                return;
            }

            renderer.Element.CurrentUrl = url;
            renderer.Element.CanGoBack = view.CanGoBack();
            renderer.Element.CanGoForward = view.CanGoForward();

            // Each new page needs the callbacks defined again before the page's handlers run.
            foreach (string name in renderer.Element.LocalRegisteredCallbacks.Keys)
            {
                renderer.DefineLocalCallback(name);
            }

            renderer.Element.HandleNavigationCompleted(url);
        }

        public override void OnReceivedError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (!request.IsForMainFrame || !_reference.TryGetTarget(out HybridWebViewRenderer renderer) || renderer.Element == null)
            {
                return;
            }

            renderer.Element.HandleNavigationError((int)error.ErrorCode);
            renderer.ShowErrorPage();
        }
    }
}
