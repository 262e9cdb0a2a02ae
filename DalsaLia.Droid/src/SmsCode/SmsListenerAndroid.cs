/*
 * Starts the Play services SMS user-consent request for ISmsListener. The matching message arrives
 * later through SmsBroadcastReceiver, while the listeners here only write the task's outcome to
 * the console.
 */
using Android.App;
using Android.Gms.Auth.Api.Phone;
using Android.Gms.Tasks;
using DalsaLia.Business.SmsCode;
using System;
using Common.Log;

namespace DalsaLia.Droid.SmsCode
{
    public class SmsListenerAndroid
        : ISmsListener
    {
        private readonly ConsoleLogger _logger;

        public SmsListenerAndroid()
        {
            _logger = new ConsoleLogger();
        }
        public void StartListening()
        {
            // Passing null as the sender accepts a matching message from any sender.
            Task task = SmsRetriever.GetClient(Application.Context).StartSmsUserConsent(null);
            task.AddOnSuccessListener(new SuccessListener());
            task.AddOnFailureListener(new FailureListener());
        }

        /// <summary>
        /// Both listeners derive from Java.Lang.Object so they can be handed to the Java task
        /// callbacks.
        /// </summary>
        private class SuccessListener : Java.Lang.Object, IOnSuccessListener
        {
            public void OnSuccess(Java.Lang.Object result)
            {
                Console.Write(result?.ToString());
            }
        }

        private class FailureListener : Java.Lang.Object, IOnFailureListener
        {
            public void OnFailure(Java.Lang.Exception e)
            {
                Console.Write(e?.ToString());
            }
        }
    }
}
