// Stand-in for Google Play services: the SMS Retriever's user-consent API. While it listens, the
// next text message that reaches the phone is broadcast as SMS_RETRIEVED with a consent intent;
// after five minutes without one, SMS_RETRIEVED carries a timeout.
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Gms.Tasks;
using Stubs;
using System.Threading;

namespace Android.Gms.Common.Apis
{
    public static class CommonStatusCodes
    {
        public const int Success = 0;
        public const int Timeout = 15;
    }

    public class Statuses : Java.Lang.Object
    {
        public Statuses(int statusCode) => StatusCode = statusCode;

        public int StatusCode { get; }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    public interface IOnFailureListener
    {
        void OnFailure(Java.Lang.Exception e);
    }

    /// <summary>
    /// A task that has already succeeded with no result.
    /// </summary>
    public class Task : Java.Lang.Object
    {
        /// <summary>
        /// Every listener is given OnSuccess with a null result, posted to the main loop whatever
        /// happened; in Play services it is called only once the task succeeds.
        /// </summary>
        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            MainLoop.Post(() => listener.OnSuccess(null));
            return this;
        }

        /// <summary>
        /// The failure listener is dropped and never called.
        /// </summary>
        public Task AddOnFailureListener(IOnFailureListener listener) => this;
    }
}

namespace Android.Gms.Auth.Api.Phone
{
    public static class SmsRetriever
    {
        public const string SmsRetrievedAction = "com.google.android.gms.auth.api.phone.SMS_RETRIEVED";
        public const string ExtraStatus = "com.google.android.gms.auth.api.phone.EXTRA_STATUS";
        public const string ExtraConsentIntent = "com.google.android.gms.auth.api.phone.EXTRA_CONSENT_INTENT";
        public const string ExtraSmsMessage = "com.google.android.gms.auth.api.phone.EXTRA_SMS_MESSAGE";
        internal const string ActionConsent = "com.google.android.gms.auth.api.phone.USER_CONSENT";

        public static SmsRetrieverClient GetClient(Context context) => new SmsRetrieverClient(context);
    }

    public class SmsRetrieverClient : Java.Lang.Object
    {
        private static readonly object _lock = new object();
        private static Context _listening;
        private static Timer _timeout;
        private readonly Context _context;

        internal SmsRetrieverClient(Context context) => _context = context;

        /// <summary>
        /// senderPhoneNumber is ignored, so a message from any sender is passed on; in Play
        /// services a given number limits consent to messages from that sender.
        /// </summary>
        public Task StartSmsUserConsent(string senderPhoneNumber)
        {
            lock (_lock)
            {
                _listening = _context;
                _timeout?.Dispose();
                _timeout = new Timer(_ => Broadcast(new Statuses(CommonStatusCodes.Timeout), null), null, 5 * 60 * 1000, Timeout.Infinite);
            }
            return new Task();
        }

        /// <summary>
        /// A text message reaches the phone; it is handed on only while a consent request listens.
        /// </summary>
        internal static void Receive(string message)
        {
            var consent = new Intent(SmsRetriever.ActionConsent).PutExtra(SmsRetriever.ExtraSmsMessage, message);
            Broadcast(new Statuses(CommonStatusCodes.Success), consent);
        }

        private static void Broadcast(Statuses status, Intent consent)
        {
            Context context;
            lock (_lock)
            {
                context = _listening;
                _listening = null;
                _timeout?.Dispose();
            }
            var intent = new Intent(SmsRetriever.SmsRetrievedAction).PutExtra(SmsRetriever.ExtraStatus, status);
            if (consent != null)
            {
                intent.PutExtra(SmsRetriever.ExtraConsentIntent, consent);
            }
            context?.SendBroadcast(intent);
        }
    }
}
