/*
 * Tells which page the web view shows by checking its URL against the configured domain and the
 * query. For the login and SMS pages it then asks the page itself whether the expected form fields
 * exist. The change-password check uses only the path. All checks share a domain test that
 * compares the URI authority exactly with IAppSettings.Domain.
 */
using DalsaLia.Settings;
using Plugin.HybridWebView.Shared;
using System;
using System.Threading.Tasks;

namespace DalsaLia.Helpers
{
    internal class PageLocationHelper
    {
        #region Local variable(s)

        private readonly IAppSettings _appSettings;

        #endregion

        #region Constructor(s)

        internal PageLocationHelper(IAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        #endregion

        #region Internal method(s)

        internal async Task<bool> IsOnLoginPageAsync(HybridWebViewControl webView)
        {
            if (webView.CurrentUrl == null)
            {
                return false;
            }

            Uri url = new Uri(webView.CurrentUrl);

            if (!IsDomainValid(url))
            {
                return false;
            }

            // The query must equal "?login" or "?logout" exactly. For example, "?login&x=1" or an
            // empty query returns false.
            if (!url.Query.Equals("?login") && !url.Query.Equals("?logout"))
            {
                return false;
            }

            // The && chain returns the last count when all are non-zero and 0 otherwise. Only one
            // match of each element gives "1"; two login forms give "2" and so return false.
            string loginFormFound = await webView.InjectJavascriptAsync("$('#LoginForm').length && $('#isiwebuserid').length && $('#isiwebpasswd').length;");

            return loginFormFound == "1";
        }

        internal async Task<bool> IsOnCodeSmsPageAsync(HybridWebViewControl webView)
        {
            if (webView.CurrentUrl == null)
            {
                return false;
            }

            Uri url = new Uri(webView.CurrentUrl);

            if (!IsDomainValid(url))
            {
                return false;
            }

            if (!url.Query.Equals("?login") && !url.Query.Equals("?logout"))
            {
                return false;
            }

            string smsFormFound = await webView.InjectJavascriptAsync("$('#LoginForm').length && $('#mtanresponse').length;");

            return smsFormFound == "1";
        }

        internal bool IsOnChangePasswordPage(string url)
        {
            // url must be a non-null absolute URI, or the Uri constructor throws.
            Uri u = new Uri(url);

            if (!IsDomainValid(u))
            {
                return false;
            }

            if (!u.LocalPath.StartsWith("/changePW"))
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Private method(s)

        private bool IsDomainValid(Uri uri)
        {
            // Authority includes a non-default port, so "host:8080" does not equal "host".
            return uri.Authority.Equals(_appSettings.Domain);
        }

        #endregion
    }
}
