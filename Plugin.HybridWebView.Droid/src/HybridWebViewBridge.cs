using System;
using System.Text.Json;
using Android.Webkit;
using Java.Interop;
using Xamarin.Forms;

namespace Plugin.HybridWebView.Droid
{
    /// <summary>
    /// The JavaScript interface through which the page's global functions reach the control's
    /// local callbacks.
    /// </summary>
    public class HybridWebViewBridge : Java.Lang.Object
    {
        private readonly WeakReference<HybridWebViewRenderer> _reference;

        public HybridWebViewBridge(HybridWebViewRenderer renderer)
        {
            _reference = new WeakReference<HybridWebViewRenderer>(renderer);
        }

        /// <summary>
        /// Called by the page off the main thread with { action, data }; the callback runs on it.
        /// </summary>
        [JavascriptInterface]
        [Export("invokeAction")]
        public void InvokeAction(string message)
        {
            if (message == null || !_reference.TryGetTarget(out HybridWebViewRenderer renderer))
            {
                return;
            }

            using (JsonDocument document = JsonDocument.Parse(message))
            {
                string action = document.RootElement.GetProperty("action").GetString();
                string data = document.RootElement.TryGetProperty("data", out JsonElement value)
                    ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Null ? null : value.GetRawText())
                    : null;

                Device.BeginInvokeOnMainThread(() => renderer.Element?.HandleScriptReceived(action, data));
            }
        }
    }
}
