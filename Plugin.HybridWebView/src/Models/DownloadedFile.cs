/*
 * Holds a downloaded file's name, bytes and content type, unchecked.
 */
namespace Plugin.HybridWebView.Shared.Models
{
    public class DownloadedFile
    {
        public string Filename { get; set; }

        public byte[] Data { get; set; }

        public string ContentType { get; set; }
    }
}
