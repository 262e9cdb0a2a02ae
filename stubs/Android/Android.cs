// Stand-in for the device's Android API (Mono.Android), the members the app calls: contexts,
// activities started for a result by the phone's user, intents and broadcasts, the main looper,
// toasts and dialogs shown on the phone's screen, and the system's download manager.
using Android.Content;
using Android.OS;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string DownloadService = "download";

        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> _receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        /// <summary>
        /// Only the download service name gives an object here; any other name gives null, unlike
        /// Android, which also serves its other system services.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == DownloadService ? Android.App.DownloadManager.Instance : null;

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers)
            {
                _receivers.Add((receiver, filter, this));
            }
            return null;
        }

        /// <summary>
        /// Delivers the intent on the main looper to each receiver registered for its action.
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            lock (_receivers)
            {
                // Receivers are matched on the action string alone, across every context, where
                // Android's IntentFilter also tests categories and data.
                foreach (var (receiver, filter, context) in _receivers.Where(r => r.Filter.Action == intent.Action))
                {
                    MainLoop.Post(() => receiver.OnReceive(context, intent));
                }
            }
        }

        /// <summary>
        /// The phone has a viewer for PDF documents only.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.Action == Intent.ActionView && intent.Type == "application/pdf")
            {
                Screen.Show("viewer", $"{intent.Data} ({intent.Type})");
                return;
            }
            throw new ActivityNotFoundException($"No activity found to handle {intent.Action} {intent.Type}");
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }

        public bool Exported { get; set; }

        public string Permission { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) => Action = action;

        public string Action { get; }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";

        private readonly Bundle _extras = new Bundle();

        public Intent(string action, Android.Net.Uri data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public Bundle Extras => _extras.IsEmpty ? null : _extras;

        /// <summary>
        /// Every app may read what the phone's viewer is handed here.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        /// <summary>
        /// The data URI is kept, unlike Android, where SetType clears any data set before.
        /// </summary>
        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, long value) => Put(name, value);

        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        public string GetStringExtra(string name) => _extras.Value(name) as string;

        public long GetLongExtra(string name, long defaultValue) => _extras.Value(name) is long value ? value : defaultValue;

        private Intent Put(string name, object value)
        {
            _extras.Put(name, value);
            return this;
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        /// <summary>
        /// Which button was clicked; no handler here reads it.
        /// </summary>
        public DialogClickEventArgs(int which)
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal bool IsEmpty => _values.Count == 0;

        internal void Put(string key, object value) => _values[key] = value;

        internal object Value(string key) => _values.TryGetValue(key, out object value) ? value : null;

        public Java.Lang.Object Get(string key) => Value(key) as Java.Lang.Object;

        public Java.Lang.Object GetParcelable(string key) => Get(key);
    }

    public class Looper : Java.Lang.Object
    {
        /// <summary>
        /// The phone's main loop.
        /// </summary>
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler : Java.Lang.Object
    {
        /// <summary>
        /// The looper is ignored and every post goes to the one main loop, unlike Android, which
        /// runs posts on the looper given.
        /// </summary>
        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            MainLoop.Post(action);
            return true;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _value;

        private Uri(string value) => _value = value;

        public static Uri Parse(string value) => new Uri(value);

        public override string ToString() => _value;
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) => Context = context;

        public Context Context { get; }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text) => _text = text;

        /// <summary>
        /// The duration is ignored, unlike Android, where it sets how long the toast stays up.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => Screen.Show("toast", _text);
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public class Activity : Context
    {
        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public void Finish()
        {
            Screen.Show("closed", GetType().Name);
            MainLoop.Quit();
        }

        /// <summary>
        /// The phone's own screens that answer for a result: the SMS consent screen and the
        /// document picker, both answered by the phone's user.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Task<(Result, Intent)> screen;
            if (intent.Action == Android.Gms.Auth.Api.Phone.SmsRetriever.ActionConsent)
            {
                screen = Consent(intent.GetStringExtra(Android.Gms.Auth.Api.Phone.SmsRetriever.ExtraSmsMessage));
            }
            else if (intent.Action == Intent.ActionGetContent)
            {
                screen = Pick(intent.Type);
            }
            else
            {
                throw new ActivityNotFoundException($"No activity found to handle {intent.Action}");
            }
            screen.ContinueWith(t => MainLoop.Post(() => OnActivityResult(requestCode, t.Result.Item1, t.Result.Item2)));
        }

        private static async Task<(Result, Intent)> Consent(string message)
        {
            string answer = await Screen.Ask("consent", $"Autoriser l'application à lire ce message et à saisir le code ? « {message} »", "Autoriser", "Refuser");
            return answer == "Autoriser"
                ? (Result.Ok, new Intent(null).PutExtra(Android.Gms.Auth.Api.Phone.SmsRetriever.ExtraSmsMessage, message))
                : (Result.Canceled, null);
        }

        private static async Task<(Result, Intent)> Pick(string type)
        {
            string path = await Screen.Ask("picker", $"Choisir un fichier ({type})");
            // A picked file comes back as a file: URI of its full path, whereas Android's document
            // picker answers with a content URI.
            return path != null && File.Exists(path)
                ? (Result.Ok, new Intent(null, Android.Net.Uri.Parse(new System.Uri(Path.GetFullPath(path)).AbsoluteUri)))
                : (Result.Canceled, null);
        }
    }

    public class Dialog : Java.Lang.Object
    {
        public void Show() => Shown?.Invoke();

        internal Action Shown { get; set; }
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            private string _title;
            private string _message;
            private string _neutral;
            private EventHandler<DialogClickEventArgs> _neutralHandler;

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _message = message;
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _neutral = text;
                _neutralHandler = handler;
                return this;
            }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog();
                dialog.Shown = async () =>
                {
                    if (await Screen.Ask("dialog", $"{_title}: {_message}", _neutral) == _neutral)
                    {
                        _neutralHandler?.Invoke(dialog, new DialogClickEventArgs(-3));
                    }
                };
                return dialog;
            }
        }
    }

    /// <summary>
    /// Downloads for real into the phone's storage, then broadcasts download-complete.
    /// </summary>
    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";

        internal static DownloadManager Instance { get; } = new DownloadManager();

        private readonly Dictionary<long, (string Path, string MimeType)> _downloads = new Dictionary<long, (string, string)>();
        private long _lastId;

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) => Uri = uri;

            internal Android.Net.Uri Uri { get; }

            internal string MimeType { get; private set; }

            public Request SetMimeType(string mimeType)
            {
                MimeType = mimeType;
                return this;
            }
        }

        public long Enqueue(Request request)
        {
            long id;
            lock (_downloads)
            {
                id = ++_lastId;
            }
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient(Webkit.Portal.Handler()))
                    using (var response = await client.GetAsync(request.Uri.ToString()))
                    {
                        response.EnsureSuccessStatusCode();
                        string name = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? Path.GetFileName(new System.Uri(request.Uri.ToString()).LocalPath);
                        // A file of the same name is overwritten, unlike Android's
                        // DownloadManager, which picks a unique name for each download.
                        string path = Path.Combine(PhoneData.Folder("Download"), Path.GetFileName(name));
                        File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                        lock (_downloads)
                        {
                            _downloads[id] = (path, request.MimeType ?? response.Content.Headers.ContentType?.MediaType);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"DownloadManager: {request.Uri} failed: {e.Message}");
                }
                Application.Context.SendBroadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, id));
            });
            return id;
        }

        public Android.Net.Uri GetUriForDownloadedFile(long id)
        {
            lock (_downloads)
            {
                return _downloads.TryGetValue(id, out var download) ? Android.Net.Uri.Parse(new System.Uri(download.Path).AbsoluteUri) : null;
            }
        }

        public string GetMimeTypeForDownloadedFile(long id)
        {
            lock (_downloads)
            {
                return _downloads.TryGetValue(id, out var download) ? download.MimeType : null;
            }
        }
    }
}
