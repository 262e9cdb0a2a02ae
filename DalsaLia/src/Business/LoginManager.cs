/*
 * Drives login inside the hybrid web view. On the login page, it checks whether biometrics are
 * available and credentials are stored for the current environment. If so, it asks for fingerprint
 * or Face ID and then fills and submits the form. Otherwise it injects a submit hook that passes
 * the typed user id and password to page-side functions; SaveUsername and SavePassword hold those
 * values in memory. On the SMS code page, it offers to store the held credentials, then clears
 * them. FillSmsInput takes a code out of an SMS text and submits it.
 */
using DalsaLia.Bo;
using DalsaLia.Helpers;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Plugin.HybridWebView.Shared;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;

namespace DalsaLia.Business
{
    internal class LoginManager
    {
        #region Local variable(s)

        private readonly SecureStoreManager _secureStoreManager;
        private readonly Page _page;
        /// <summary>
        /// Credentials captured from the login form. They stay in memory only until
        /// StoreUserIdAndPasswordAsync writes them and resets both to empty.
        /// </summary>
        private string _userId;
        private string _password;

        #endregion

        #region Constructor(s)

        internal LoginManager(Page page, SecureStoreManager secureStoreManager)
        {
            _secureStoreManager = secureStoreManager;
            _page = page;
        }

        #endregion

        #region Internal method(s)
        internal async Task OnLoginPageLoaded(HybridWebViewControl webView)
        {
            // If authentication fails or is cancelled, the page is left as it is and no submit
            // hook is injected on this path.
            if (await IsFingerprintLoginAvailableForUser())
            {
                var result = await FingerprintFaceIdAuthentication();
                if (result.Authenticated)
                {
                    await FillFormWithCredentials(webView);
                }
            }
            else
            {
                await SubscribeToFormSubmit(webView);
            }
        }

        internal async Task OnCodeSMSPageLoaded()
        {
            var credentialsStored = await IsCredentialsStored();
            var fingerprintAvailable = await IsFingerprintFaceIdAvailable();
            var credentialsUsed = CredentialsValid();

            // The offer appears only when nothing is stored for the current environment,
            // biometrics are available and both held values are non-empty. Example: a user who
            // logged in by biometrics never had the submit hook, so CredentialsValid is false and
            // no prompt appears.
            if (!credentialsStored && fingerprintAvailable && credentialsUsed)
            {
                if (await _page.DisplayAlert("Authentification lecteur d'empreinte / Face ID", "Voulez-vous enregister vos identifiants ? Cela vous permettra de vous connecter plus facilement grâce au lecteur d'empreinte ou du Face ID.", "Oui", "Non"))
                {
                    await StoreUserIdAndPasswordAsync();
                    await _page.DisplayAlert("Identifiants enregistrés", "Les identifiants ont été enregitrés avec succès. Vous pouvez vous connecter grâce au lecteur d'empreinte ou du Face ID à partir de maintenant.", "Ok");
                }
            }
        }

        internal async Task FillSmsInput(HybridWebViewControl webView, string message)
        {
            string code = RetrieveCodeFromSms(message);

            if (code == null)
            {
                return;
            }

            // The code is always exactly four digits taken from the regex match, so it can be
            // placed in the quoted JavaScript literal as it is.
            await webView.InjectJavascriptAsync($@"
                $('input#mtanresponse').val('{code}');
                $('button[type=""submit""]').click();
                ");
        }

        internal string RetrieveCodeFromSms(string message)
        {
            if (message == null)
            {
                return null;
            }

            // Takes the first run of four digits anywhere in the text. "Code: 4821" gives "4821",
            // "123456" gives "1234", and "12 34" gives null.
            var regex = new Regex(@"\d{4}");
            var match = regex.Match(message);

            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                return null;
            }
        }

        internal void SaveUsername(string username)
        {
            _userId = username;
        }

        internal void SavePassword(string password)
        {
            _password = password;
        }

        internal async Task<bool> IsFingerprintLoginAvailableForUser()
        {
            var storedCredentialsExists = await IsCredentialsStored();

            return await IsFingerprintFaceIdAvailable() && storedCredentialsExists;
        }

        internal async Task<bool> IsCredentialsStored()
        {
            var userId = await _secureStoreManager.GetUserId();
            var password = await _secureStoreManager.GetPassword();

            return !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(password);
        }

        internal async void DeleteCredentialsStored(string args = null)
        {
            await _secureStoreManager.RemoveUserId();
            await _secureStoreManager.RemovePassword();

            await _page.DisplayAlert("Identifiants supprimés", "Les identifiants ont été supprimés avec succès.", "Ok");
        }

        internal async Task<bool> IsFingerprintFaceIdAvailable()
        {
            // Passing false asks whether biometric authentication is available without the
            // alternative-authentication option.
            return await CrossFingerprint.Current.IsAvailableAsync(false);
        }

        internal async Task<FingerprintAuthenticationResult> FingerprintFaceIdAuthentication()
        {
            return await CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration("Connexion Fingerprint / Face ID", "Placer votre empreinte digitale pour saisir automatiquement vos identifiants"));
        }

        internal async Task SubscribeToFormSubmit(HybridWebViewControl webView)
        {
            // saveUsername and savePassword are page-level functions, not defined in this script.
            // They run before the form posts, each time the form is submitted.
            await webView.InjectJavascriptAsync(@"
                $('#LoginForm').submit(function() {
                    var userid = $('#isiwebuserid').val();
                    var pass = $('#isiwebpasswd').val();

                    saveUsername(userid);
                    savePassword(pass);
                });
                ");
        }

        internal async Task FillFormWithCredentials(HybridWebViewControl webView)
        {
            // The values are JavaScript-string encoded so quotes or backslashes in them cannot end
            // the single-quoted literals below.
            var userId = HttpUtility.JavaScriptStringEncode(await _secureStoreManager.GetUserId());
            var password = HttpUtility.JavaScriptStringEncode(await _secureStoreManager.GetPassword());

            // The form is submitted right after filling, so the user never has to tap the login
            // button.
            await webView.InjectJavascriptAsync($@"
                $('#isiwebuserid').val('{userId}');
                $('#isiwebpasswd').val('{password}');
                $('#LoginForm').trigger('submit');
                ");
        }

        internal bool CredentialsValid()
        {
            return !string.IsNullOrEmpty(_userId) && !string.IsNullOrEmpty(_password);
        }

        internal async Task StoreUserIdAndPasswordAsync()
        {
            await _secureStoreManager.SetUserId(_userId);
            await _secureStoreManager.SetPassword(_password);
            // Clearing both fields makes CredentialsValid return false afterwards, so the offer is
            // not repeated with the same values.
            _userId = string.Empty;
            _password = string.Empty;
        }

        #endregion
    }
}
