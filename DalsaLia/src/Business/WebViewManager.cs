/*
 * Points the hybrid web view at the configured home page and sets its local error page. The work
 * runs on the main thread, and the caller blocks until it is done.
 */
using DalsaLia.Settings;
using Plugin.HybridWebView.Shared;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace DalsaLia.Business
{
    public class WebViewManager
    {
        #region Private field(s)

        private readonly HybridWebViewControl _hybridWebViewControl;
        private readonly IAppSettings _appSettings;
        private readonly SecureStoreManager _secureStoreManager;

        #endregion

        public WebViewManager(HybridWebViewControl hybridWebViewControl, IAppSettings appSettings, SecureStoreManager secureStoreManager)
        {
            _hybridWebViewControl = hybridWebViewControl;
            _appSettings = appSettings;
            _secureStoreManager = secureStoreManager;
        }

        public void InitWebView()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();

            MainThread.BeginInvokeOnMainThread(() => {
                try
                {
                    // Android takes the bare file name, using empty when it is null. iOS takes it
                    // under "local/". On other platforms the error page path is left unchanged.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        _hybridWebViewControl.LocalErrorPagePath = _appSettings.ErrorPageFileName ?? "";
                    }
                    else if (Device.RuntimePlatform == Device.iOS)
                    {
                        _hybridWebViewControl.LocalErrorPagePath = $"local/{_appSettings.ErrorPageFileName}";
                    }

                    _hybridWebViewControl.Source = _appSettings.HomePage;

                    // The TaskCompletionSource carries success, or the caught exception, back to
                    // the waiting caller.
                    taskCompletionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    taskCompletionSource.SetException(ex);
                }
            });

            // Blocks until the main-thread work completes. An exception set above is rethrown here
            // wrapped in an AggregateException.
            taskCompletionSource.Task.Wait();
        }
    }
}
