/*
 * Runs a hidden environment switcher. Each tap on a button is counted, and the fifth tap in a row
 * opens an action sheet showing the app version, build and current environment. Picking an entry
 * saves that environment through SecureStoreManager and reinitialises the web view through
 * WebViewManager. Later credential reads and writes then use that environment's keys. The tap
 * count is shared between the click handler and page loads, and a single lock guards it.
 */
using DalsaLia.Bo;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;

namespace DalsaLia.Business
{
    public class EnvironmentManager
    {
        #region Local variable(s)

        private readonly Page _page;
        private readonly WebViewManager _webViewManager;
        private readonly SecureStoreManager _secureStoreManager;

        private const int NumClickToTriggerDialog = 5;
        /// <summary>
        /// Taps since the last page load or the last dialog; only read or written while holding
        /// logoClickCountLock.
        /// </summary>
        private int logoClickCount = 0;
        private readonly object logoClickCountLock = new object();

        #endregion

        #region Constructor(s)

        internal EnvironmentManager(Page page, WebViewManager webViewManager, SecureStoreManager secureStoreManager)
        {
            _page = page;
            _webViewManager = webViewManager;
            _secureStoreManager = secureStoreManager;
        }

        #endregion

        #region Internal method(s)

        internal async Task OnPageLoaded()
        {
            // Every page load starts the count over, so taps spread across different pages never
            // add up to a dialog.
            ResetCounter();
        }

        internal async void EnvButtonClicked(string args = null)
        {
            bool triggerDialog = false;

            // Increment, compare and reset happen in one locked step, so when two taps race for
            // the fifth count exactly one of them opens the dialog. Trace: taps 1 to 4 do nothing,
            // tap 5 resets the count to 0 and shows the sheet, and tap 6 counts as 1 again.
            lock (logoClickCountLock)
            {
                logoClickCount++;

                if (logoClickCount == NumClickToTriggerDialog)
                {
                    logoClickCount = 0;
                    triggerDialog = true;
                }
            }

            // The dialog is awaited outside the lock, so the lock is never held while waiting for
            // the user.
            if (triggerDialog)
            {
                await ShowDialog();
            }
        }

        #endregion

        #region Private method(s)

        private async Task ShowDialog()
        {
            var env = await _secureStoreManager.GetEnvironment();
            var message = $"Version {VersionTracking.CurrentVersion} - Build {VersionTracking.CurrentBuild} - Environnement {env}";

            var choice = await _page.DisplayActionSheet(message, "Annuler", null, 
                "=> PROD (www.portal.example)",
                "=> TEST (test.portal.example)",
                "=> INTEGRATION (int.portal.example)");

            // Cancelling or dismissing the sheet returns a value that matches no case, so nothing
            // is changed. Each case label must match its button text exactly, character for
            // character.
            switch (choice)
            {
                case "=> PROD (www.portal.example)":
                    // The new environment is written to storage before the web view is
                    // reinitialised.
                    await _secureStoreManager.SetEnvironment(EnvironmentEnum.Production);
                    _webViewManager.InitWebView();
                    break;
                case "=> TEST (test.portal.example)":
                    await _secureStoreManager.SetEnvironment(EnvironmentEnum.Test);
                    _webViewManager.InitWebView();
                    break;
                case "=> INTEGRATION (int.portal.example)":
                    await _secureStoreManager.SetEnvironment(EnvironmentEnum.Integration);
                    _webViewManager.InitWebView();
                    break;
            }
        }

        private void ResetCounter()
        {
            lock (logoClickCountLock)
            {
                logoClickCount = 0;
            }
        }

        #endregion
    }
}
