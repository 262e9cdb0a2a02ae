/*
 * Routes the web view's file-input requests to the system file picker and hands the chosen files
 * back to the page. OnShowFileChooser stores the page's callback and starts the picker from the
 * activity with a fixed request code. The result arrives later through the event subscribed in the
 * constructor, and OnFileToUploadChoosed delivers it and clears the callback, so at most one
 * callback is pending.
 */
using System;
using Android.Content;
using Android.Webkit;
using Android.Widget;
using Common.Constants;
using Common.Events;
using Bundle = Android.OS.Bundle;
using Uri = Android.Net.Uri;

namespace Plugin.HybridWebView.Droid
{
    public class HybridWebViewChromeClient : WebChromeClient
    {
        private readonly WeakReference<HybridWebViewRenderer> _reference;
        private readonly WeakReference<Context> _context;
        /// <summary>
        /// Non-null only between a started picker and the delivery of its result.
        /// </summary>
        private IValueCallback _uploadMessage;

        public HybridWebViewChromeClient(HybridWebViewRenderer renderer, Context context)
        {
            _reference = new WeakReference<HybridWebViewRenderer>(renderer);
            _context = new WeakReference<Context>(context);
            // Events manager
            EventManager.Subscribe<Uri[]>(this, Events.AndroidFileToUploadChoosed, OnFileToUploadChoosed);
        }

        public override bool OnShowFileChooser(Android.Webkit.WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            // An earlier request still waiting is cancelled with null before the new callback
            // replaces it.
            if (_uploadMessage != null)
            {
                _uploadMessage.OnReceiveValue(null);
                _uploadMessage = null;
            }

            _uploadMessage = filePathCallback;
            // Built from the page's input element settings, such as its accepted types.
            Intent fileIntent = fileChooserParams.CreateIntent();

            // Returning false when the context is gone hands the request back to the web view, so
            // the callback is not kept.
            if (!_context.TryGetTarget(out Context currentContext))
            {
                _uploadMessage = null;
                return false;
            }

            try
            {
                ((Android.App.Activity)currentContext).StartActivityForResult(fileIntent, AndroidConstants.RequestSelectFileCode);
                return true;
            }
            catch (ActivityNotFoundException)
            {
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
                {
                    Toast.MakeText(currentContext, "Impossible d'ouvrir l'explorateur de fichiers", ToastLength.Long).Show();
                });
                // The callback is dropped and false returned, so the web view treats the request
                // as not handled.
                _uploadMessage = null;
                return false;
            }
        }

        private void OnFileToUploadChoosed(Uri[] uris)
        {
            // A null result (the pick was cancelled) is handed on too, so the page can open the
            // chooser again.
            if (_uploadMessage == null) return;

            _uploadMessage.OnReceiveValue(uris);
            // Cleared so a later event with no pending request is ignored.
            _uploadMessage = null;
        }
    }
}
