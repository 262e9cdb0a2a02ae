/*
 * Watches for download-complete broadcasts and opens the finished file in a viewer app chosen by
 * its MIME type, but only when it is the download the renderer last requested. The receiver holds
 * the renderer weakly so it does not keep it alive, and one built by the parameterless constructor
 * has no renderer and ignores every broadcast. If no app can show the file, an alert naming the
 * file type is posted to the main thread, and any other failure shows a toast.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Plugin.HybridWebView.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    public class HybridWebViewBroadcastReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Weak so the registered receiver does not keep the renderer and its view alive; null when
        /// built by the parameterless constructor.
        /// </summary>
        private readonly WeakReference<HybridWebViewRenderer> _reference;

        public HybridWebViewBroadcastReceiver() : base()
        {
        }
        public HybridWebViewBroadcastReceiver(HybridWebViewRenderer renderer) : this()
        {
            _reference = new WeakReference<HybridWebViewRenderer>(renderer);
        }

        public override void OnReceive(Context context, Intent intent)
        {
            // -1 is the fallback when the intent carries no download id, so such an intent matches
            // only a renderer whose request id is also -1.
            long downloadId = intent.GetLongExtra(DownloadManager.ExtraDownloadId, -1);

            // A receiver that the system created has no renderer, and once the renderer has been
            // collected there is nothing to open the file from, so the broadcast is ignored.
            if (_reference?.TryGetTarget(out HybridWebViewRenderer currentRenderer) != true)
            {
                return;
            }

            // Broadcasts for any other download are dropped without action.
            if (currentRenderer.DownloadRequestId == downloadId)
            {
                DownloadManager downloadManager = (DownloadManager)Application.Context.GetSystemService(Context.DownloadService);
                Android.Net.Uri uri = downloadManager.GetUriForDownloadedFile(downloadId);
                string mimeType = downloadManager?.GetMimeTypeForDownloadedFile(downloadId);

                // Open downloaded file
                try
                {
                    Intent intentFile = new Intent(Intent.ActionView, uri);
                    // Lets the viewer app read the content URI handed out by the download manager.
                    intentFile.AddFlags(ActivityFlags.GrantReadUriPermission);
                    // Sets the type together with the URI, since setting the type alone on an
                    // intent clears its data.
                    intentFile.SetDataAndType(uri, mimeType);
                    currentRenderer.Context.StartActivity(intentFile);
                }
                catch (ActivityNotFoundException ex) when (uri != null)
                {
                    // With a null URI this handler is skipped by its filter, and the same
                    // exception falls through to the general handler below.
                    ShowViewerMissingAlert(context, mimeType);
                    System.Console.WriteLine(ex.ToString());
                }
                catch (Exception ex)
                {
                    // Posted to the main looper so the toast is created on the UI thread.
                    new Handler(Looper.MainLooper).Post(() =>
                    {
                        Toast.MakeText(context, "Impossible de visualiser le document téléchargé", ToastLength.Long).Show();
                    });
                    System.Console.WriteLine(ex.ToString());
                }
            }
        }

        private void ShowViewerMissingAlert(Context context, string mimeType)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                // For example application/pdf gives pdf, shown as PDF; an unknown type gives null,
                // leaving a blank in the message.
                var extension = MimeTypeMap.Singleton.GetExtensionFromMimeType(mimeType)?.ToUpper();
                AlertDialog.Builder alert = new AlertDialog.Builder(context);
                alert.SetTitle("Impossible d'ouvrir le document");
                alert.SetMessage("Veuillez installer une application compatible avec la lecture des fichiers " + extension + " (" + mimeType + ").");
                // The neutral button only dismisses the dialog.
                alert.SetNeutralButton("Ok", (senderAlert, args) => { });

                Dialog dialog = alert.Create();
                dialog.Show();
            });                 
        }
    }
}
