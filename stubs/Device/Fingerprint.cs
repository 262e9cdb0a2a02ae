// Stand-in for Plugin.Fingerprint: the phone's sensor is enrolled unless PHONE_FINGERPRINT=none;
// its prompt is answered by the phone's user ("touch" succeeds, anything else cancels).
using Stubs;
using System;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static FingerprintSensor Current { get; } = new FingerprintSensor();

        internal static Func<object> ActivityResolver { get; private set; }

        public static void SetCurrentActivityResolver(Func<object> resolver) => ActivityResolver = resolver;
    }

    public class FingerprintSensor
    {
        /// <summary>
        /// The allowAlternativeAuthentication argument is ignored here. The plug-in also counts a
        /// device lock such as a PIN when it is true.
        /// </summary>
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) =>
            Task.FromResult(Environment.GetEnvironmentVariable("PHONE_FINGERPRINT") != "none");

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration configuration)
        {
            // The prompt is shown over the current activity, as the plug-in does.
            if (CrossFingerprint.ActivityResolver?.Invoke() == null)
            {
                throw new InvalidOperationException("No current activity: call CrossFingerprint.SetCurrentActivityResolver.");
            }

            string answer = await Screen.Ask("fingerprint", $"{configuration.Title}: {configuration.Reason}", "touch", "Cancel");
            return new FingerprintAuthenticationResult
            {
                Status = answer == "touch" ? FingerprintAuthenticationResultStatus.Succeeded : FingerprintAuthenticationResultStatus.Canceled
            };
        }
    }
}

namespace Plugin.Fingerprint.Abstractions
{
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }

        public string Reason { get; }
    }

    public enum FingerprintAuthenticationResultStatus
    {
        Succeeded,
        Canceled
    }

    public class FingerprintAuthenticationResult
    {
        public FingerprintAuthenticationResultStatus Status { get; set; }

        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
    }
}
