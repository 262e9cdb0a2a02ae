/*
 * Reacts to the Play services SMS_RETRIEVED broadcast that follows
 * SmsListenerAndroid.StartListening. A success status launches the user-consent screen carried in
 * the extras from MainActivity, with its result delivered under
 * AndroidConstants.RequestSmsConsentCode. A timeout is only logged.
 */
using Android.Content;
using Android.Gms.Common.Apis;
using Common.Constants;
using Common.Log;
using System;


namespace DalsaLia.Droid.SmsCode
{
    [BroadcastReceiver(Enabled = true, Exported = true, Permission = "com.google.android.gms.auth.api.phone.permission.SEND")]
    public class SmsBroadcastReceiver : BroadcastReceiver
    {
        private readonly ILogger _logger;
        public SmsBroadcastReceiver()
        {
            _logger = new ConsoleLogger();
        }
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // Other broadcast actions are ignored, so only the retriever's result is
                // processed.
                if (intent.Action != "com.google.android.gms.auth.api.phone.SMS_RETRIEVED") return;

                var extras = intent.Extras;
                if (extras == null) return;

                Statuses status = (Statuses)extras.Get("com.google.android.gms.auth.api.phone.EXTRA_STATUS");
                // Status codes other than Success and Timeout fall through the switch with no
                // action.
                switch (status.StatusCode)
                {
                    case CommonStatusCodes.Success:
                        var consentIntent = (Intent)extras.GetParcelable("com.google.android.gms.auth.api.phone.EXTRA_CONSENT_INTENT");
                        ((MainActivity)context).StartActivityForResult(consentIntent, AndroidConstants.RequestSmsConsentCode);
                        break;
                    case CommonStatusCodes.Timeout:
                        _logger.Info(LogClassEnum.SmsBroadcastReceiver, LogFunctionEnum.OnReceive, "SmsRetrievedAction has timed out after 5 minutes.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading the extras or from the casts is logged instead of
                // propagating out of OnReceive.
                _logger.Error(LogClassEnum.SmsBroadcastReceiver, LogFunctionEnum.OnReceive, ex);
            }
        }
    }
}
