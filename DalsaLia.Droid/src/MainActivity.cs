/*
 * Android entry activity: OnCreate starts Xamarin.Essentials and Forms, gives the fingerprint
 * plugin this activity, registers the Android SMS listener and a receiver for SmsRetriever's
 * retrieved broadcast, and only then builds and loads App. Screens started for a result come back
 * to OnActivityResult. It turns an accepted SMS consent and every file pick into EventManager
 * events for the shared code.
 */
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.Phone;
using Android.OS;
using Android.Webkit;
using Common.Constants;
using Common.Events;
using Common.Log;
using DalsaLia.Business.SmsCode;
using DalsaLia.Droid.SmsCode;
using Plugin.Fingerprint;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace DalsaLia.Droid
{
    [Activity(Label = "DalsaLia", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        private readonly ILogger _logger = new ConsoleLogger();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            CrossFingerprint.SetCurrentActivityResolver(() => this);

            // The shared SmsListener hands StartListening to this implementation.
            DependencyService.Register<ISmsListener, SmsListenerAndroid>();
            RegisterReceiver(new SmsBroadcastReceiver(), new IntentFilter(SmsRetriever.SmsRetrievedAction));

            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            _logger.Info(LogClassEnum.MainActivity, LogFunctionEnum.OnActivityResult, $"Request : {requestCode}, Result : {resultCode}");

            // Other request codes are only logged above and otherwise ignored.
            switch (requestCode)
            {
                case AndroidConstants.RequestSmsConsentCode:
                    // Only a message the user agreed to share reaches the page.
                    if (resultCode == Result.Ok)
                    {
                        // The event carries the whole SMS text from the consent result, not just
                        // the code inside it.
                        EventManager.Send(Events.SmsCodeReceived, data.GetStringExtra(SmsRetriever.ExtraSmsMessage));
                    }
                    break;

                case AndroidConstants.RequestSelectFileCode:
                    // A cancelled pick parses to null.
                    EventManager.Send(Events.AndroidFileToUploadChoosed, WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data));
                    break;
            }
        }
    }
}
