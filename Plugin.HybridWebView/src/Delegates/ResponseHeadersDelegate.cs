/*
 * Holds a response's URL and MIME type, with no checks.
 */
namespace Plugin.HybridWebView.Shared.Delegates
{
    public class ResponseHeadersDelegate
    {
        public string Url { get; set; }

        public string MimeType { get; set; }
    }
}
