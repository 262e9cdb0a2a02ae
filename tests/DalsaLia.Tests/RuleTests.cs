/*
 * xUnit tests that pin down the app's rules: reading a login code out of an SMS, the default and
 * stored environment, per-environment credentials, the addresses that follow from the environment,
 * detection of the change-password page, absolute view bounds and SMS receiver logging. Each test
 * builds its own SecureStoreManager and the settings or helpers it needs, starting from a newly
 * created temp directory.
 */
using Android.Content;
using Android.Gms.Auth.Api.Phone;
using Android.Gms.Common.Apis;
using DalsaLia.Bo;
using DalsaLia.Business;
using DalsaLia.Droid.SmsCode;
using DalsaLia.Helpers;
using DalsaLia.Settings;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace DalsaLia.Tests
{
    /// <summary>
    /// The rules and branches that the app rests on, each with a fresh phone storage.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so this store and the directory set
        /// in the constructor are never shared between tests.
        /// </summary>
        private readonly SecureStoreManager _store = new SecureStoreManager();

        public RuleTests()
        {
            // Runs before each test body, giving PHONE_DATA a newly created temp subdirectory.
            Environment.SetEnvironmentVariable("PHONE_DATA", Directory.CreateTempSubdirectory("rules").FullName);
        }

        /// <summary>
        /// The cases show that only the first four digits are taken ("123456" gives "1234"), and
        /// that both a digit-free text and a null message give null.
        /// </summary>
        [Theory]
        [InlineData("Votre code de connexion est 4821.", "4821")]
        [InlineData("Code 123456", "1234")]
        [InlineData("Bonjour, aucun code ici", null)]
        [InlineData(null, null)]
        public void SmsCodeIsTheFirstFourDigits(string message, string code)
        {
            Assert.Equal(code, new LoginManager(null, _store).RetrieveCodeFromSms(message));
        }

        [Fact]
        public async Task EnvironmentMissingOrUnparsableIsProduction()
        {
            // With nothing stored, the environment defaults to Production.
            Assert.Equal(EnvironmentEnum.Production, await _store.GetEnvironment());
            // Writes straight to the underlying key a value that is not one of the enum's members,
            // so the read below falls back to Production.
            await SecureStorage.SetAsync("EnvironmentKey", "Recette");
            Assert.Equal(EnvironmentEnum.Production, await _store.GetEnvironment());
            await _store.SetEnvironment(EnvironmentEnum.Integration);
            Assert.Equal(EnvironmentEnum.Integration, await _store.GetEnvironment());
        }

        [Fact]
        public async Task CredentialsAreKeptApartPerEnvironment()
        {
            // "alice" is stored while the environment is still the default, Production.
            await _store.SetUserId("alice");
            await _store.SetEnvironment(EnvironmentEnum.Test);
            Assert.Null(await _store.GetUserId());
            await _store.SetUserId("bob");
            // Removing the Test user must leave Production's user untouched, which the final
            // assertion checks.
            await _store.RemoveUserId();
            await _store.SetEnvironment(EnvironmentEnum.Production);
            Assert.Equal("alice", await _store.GetUserId());
        }

        /// <summary>
        /// The white list holds exactly two entries in a fixed order: the environment's own https
        /// origin first, then the payment host, which is shared by Test and Integration.
        /// </summary>
        [Theory]
        [InlineData(EnvironmentEnum.Production, "www.portal.example", "https://pay.datatrans.com", "error.html")]
        [InlineData(EnvironmentEnum.Test, "test.portal.example", "https://pay.sandbox.datatrans.com", "error-test.html")]
        [InlineData(EnvironmentEnum.Integration, "integration.portal.example", "https://pay.sandbox.datatrans.com", "error-integration.html")]
        public async Task AddressesFollowTheStoredEnvironment(EnvironmentEnum environment, string domain, string payment, string errorPage)
        {
            await _store.SetEnvironment(environment);
            IAppSettings settings = new AppSettings(_store);
            Assert.Equal(domain, settings.Domain);
            Assert.Equal($"https://{domain}/public/", settings.HomePage);
            Assert.Equal($"https://{domain}/private/Prestations.aspx", settings.LoginPage);
            Assert.Equal(new[] { $"https://{domain}", payment }, settings.WhiteListedUrls);
            Assert.Equal(errorPage, settings.ErrorPageFileName);
        }

        [Fact]
        public void ChangePasswordPageIsOnTheEnvironmentsHostOnly()
        {
            var pages = new PageLocationHelper(new AppSettings(_store));
            Assert.True(pages.IsOnChangePasswordPage("https://www.portal.example/changePW/etape2"));
            Assert.False(pages.IsOnChangePasswordPage("https://test.portal.example/changePW"));
            // The right host alone is not enough; the path must start with changePW.
            Assert.False(pages.IsOnChangePasswordPage("https://www.portal.example/public/changePW"));
        }

        [Fact]
        public void AbsoluteBoundsAddLeftMarginsToXAndTopMarginsToY()
        {
            // Forms must be initialised before any view is created or laid out.
            global::Xamarin.Forms.Forms.Init(new Context(), null);
            var child = new BoxView { Margin = new Thickness(3, 4, 0, 0) };
            var parent = new StackLayout { Margin = new Thickness(1, 2, 0, 0), Children = { child } };
            parent.Layout(new Rectangle(10, 100, 300, 300));
            child.Layout(new Rectangle(5, 50, 20, 30));
            // X is 10 + 1 (parent margin) + 5 + 3 (child margin) = 19, and Y is 100 + 2 + 50 + 4 =
            // 156, while the width and height stay at 20 and 30.
            Assert.Equal(new Rectangle(19, 156, 20, 30), child.GetAbsoluteBounds());
        }

        [Fact]
        public void SmsReceiverLogsTimeoutAndIgnoresOtherActions()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Captures what the receiver writes to the console, and the finally block restores the
            // previous writer even when an assertion fails.
            Console.SetOut(output);
            try
            {
                var receiver = new SmsBroadcastReceiver();
                // A different action is ignored even with a Success status and writes nothing.
                receiver.OnReceive(new Context(), new Intent("android.intent.action.BOOT_COMPLETED").PutExtra(SmsRetriever.ExtraStatus, new Statuses(CommonStatusCodes.Success)));
                Assert.Equal("", output.ToString());
                receiver.OnReceive(new Context(), new Intent(SmsRetriever.SmsRetrievedAction).PutExtra(SmsRetriever.ExtraStatus, new Statuses(CommonStatusCodes.Timeout)));
                // The log line is tab-separated: class name, method name, then the message.
                Assert.Contains("SmsBroadcastReceiver \t OnReceive \t SmsRetrievedAction has timed out", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
