/*
 * Runs the app end to end: each test starts a Phone process, with a fresh storage folder unless
 * one is passed in, writes the user's actions to its input, and waits for or asserts on the lines
 * it prints. One Portal process, made once for the whole class through the fixture, serves the web
 * view and prints the SMS codes and logins. Waits read each process's output in order and consume
 * the line they match, so a test must wait for lines in the order they are printed. A wait that
 * finds nothing within its timeout throws and fails the test.
 */
using Android.App;
using Android.Content;
using Plugin.HybridWebView.Droid;
using System.IO;
using System.Threading;
using Xunit;

namespace DalsaLia.Tests
{
    /// <summary>
    /// The app as its user runs it: the phone's typed actions, against the portal stand-in.
    /// </summary>
    public class PhoneTests : IClassFixture<Portal>
    {
        private const string Home = "https://www.portal.example/public/";
        private const string Login = "https://www.portal.example/?login";
        /// <summary>
        /// Secure values as the app keeps them in secure_storage.json: one pair under the
        /// production keys and one under the test keys. The deletion test expects only the test
        /// pair to remain, word for word.
        /// </summary>
        private const string Stored = "{\"UserIdKeyProduction\":\"alice\",\"PasswordKeyProduction\":\"secret\",\"UserIdKeyTest\":\"bob\",\"PasswordKeyTest\":\"pw\"}";

        private readonly Portal _portal;

        public PhoneTests(Portal portal) => _portal = portal;

        /// <summary>
        /// Waits only for the first load of the start page and leaves in front whatever page the
        /// app shows, such as the onboarding on a first launch.
        /// </summary>
        private static Phone Started(Phone phone, string home = Home)
        {
            phone.Loaded(home);
            return phone;
        }

        /// <summary>
        /// Dismisses the onboarding that a first launch shows. When no Passer button is on the
        /// screen the phone only prints a notice, so phones with prepared storage go through the
        /// same helper.
        /// </summary>
        private static Phone OnHome(Phone phone)
        {
            Ready(phone, Home);
            phone.Do("press Passer");
            return phone;
        }

        /// <summary>
        /// The page as its user sees it: a moment after it is reported, once the app has prepared it.
        /// </summary>
        private static void Ready(Phone phone, string url)
        {
            phone.Loaded(url);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Posting alice's right password makes the portal print a fresh SMS code for her and
        /// answer with its code page.
        /// </summary>
        private void SubmitLogin(Phone phone)
        {
            phone.Do("tap #login");
            Ready(phone, Login);
            phone.Do("type #isiwebuserid alice");
            phone.Do("type #isiwebpasswd secret");
            phone.Do("tap button[type=submit]");
        }

        [Fact]
        public void StartShowsHomeWithMobileClassAndOnboardingOnFirstLaunch()
        {
            using var phone = new Phone();
            Ready(phone, Home);
            phone.Do("tap body.app_mobile");
            phone.Do("tap meta[content*='user-scalable=no']");
            // Settle returns once the screenshot asked after both taps exists, so the taps have
            // run before the output is checked. The last assertion then checks that no tap
            // reported a missing node, which is what shows that the mobile class and the viewport
            // setting are on the page.
            phone.Settle();
            Assert.Matches("OnboardingPage .*spinner: hidden .*web view: " + Home, phone.Screen());
            Assert.DoesNotContain("No node found", phone.Output);
        }

        [Fact]
        public void OnboardingGoesToOkThenClosesAndReopensFromChangePassword()
        {
            using var phone = Started(new Phone());
            // Two Suivant presses reach the last onboarding screen, where Ok stands beside Passer.
            phone.Do("press Suivant");
            phone.Do("press Suivant");
            Assert.Contains("buttons: Passer, Ok", phone.Screen());
            phone.Do("press Ok");
            Assert.Contains("MainPage", phone.Screen());
            phone.Do("link https://www.portal.example/changePW");
            Ready(phone, "https://www.portal.example/changePW");
            phone.Do("tap button[onclick*=showOnboarding]");
            // Screen asks again, at most 51 times with 200 ms between, until the onboarding is in
            // front.
            Assert.Contains("OnboardingPage", phone.Screen("OnboardingPage"));
            phone.Do("press Passer");
            Assert.Contains("MainPage", phone.Screen());
        }

        [Fact]
        public void LinkFilterOpensOthersInBrowserAndLoadsWhitelisted()
        {
            using var phone = OnHome(new Phone());
            // The external link must go to the browser while the web view stays on the home page.
            // The login link is on the portal's own host, so it must load in the view without any
            // browser line.
            phone.Do("tap #outside");
            phone.WaitFor("[browser] https://www.example.org/");
            Assert.Contains("web view: " + Home, phone.Screen());
            phone.Do("tap #login");
            phone.Loaded(Login);
            Assert.DoesNotContain("[browser] https://www.portal.example", phone.Output);
        }

        [Fact]
        public void NavigationErrorLogsCodeAndShowsLocalErrorPage()
        {
            using var phone = OnHome(new Phone());
            phone.Do("tap #payment");
            phone.WaitFor("OnNavigationError \t Code : -2");
            phone.Loaded("file:///android_asset/error.html");
            Assert.Contains("spinner: hidden", phone.Screen());
        }

        [Fact]
        public void LoginSubmitHandsCredentialsOverAndNonStoresNothing()
        {
            using var phone = OnHome(new Phone());
            SubmitLogin(phone);
            phone.WaitFor("[alert] Authentification lecteur d'empreinte");
            // Answering Non closes the fingerprint offer, and the storage file must not contain
            // the user name.
            phone.Do("answer Non");
            Assert.Contains("prompt: none", phone.Screen());
            Assert.DoesNotContain("alice", phone.Stored);
        }

        [Fact]
        public void SmsPageOffersToStoreCredentialsUnderTheEnvironmentKeys()
        {
            using var phone = OnHome(new Phone());
            SubmitLogin(phone);
            phone.WaitFor("[alert] Authentification lecteur d'empreinte");
            phone.Do("answer Oui");
            phone.WaitFor("[alert] Identifiants enregistrés");
            Assert.Contains("\"UserIdKeyProduction\":\"alice\",\"PasswordKeyProduction\":\"secret\"", phone.Stored);
        }

        [Fact]
        public void SmsCodeIsFilledAndSubmittedButAMessageWithoutCodeChangesNothing()
        {
            using var phone = OnHome(new Phone(fingerprint: "none"));
            SubmitLogin(phone);
            // Takes the code the portal printed for this login before any SMS reaches the phone.
            string code = _portal.NextSmsCode();
            // The code page keeps the login URL because the form posts to an empty action, which
            // means back to /?login.
            Ready(phone, Login);
            phone.Do("sms Bonjour, aucun code ici");
            phone.WaitFor("[consent]");
            phone.Do("answer Autoriser");
            phone.WaitFor("OnSmsCodeReceived");
            // The portal's codes have four digits, so 99999 never matches. The portal answers Code
            // incorrect at the same /?login URL, which is why the next wait is for Login again.
            phone.Do("type #mtanresponse 99999");
            phone.Do("tap button[type=submit]");
            Ready(phone, Login);
            // Only this message carries the code. After consent the app fills it in and submits
            // it, which lands on Prestations.aspx and makes the portal print the login.
            phone.Do($"sms Votre code de connexion est {code}");
            phone.WaitFor("[consent]");
            phone.Do("answer Autoriser");
            phone.Loaded("https://www.portal.example/private/Prestations.aspx");
            _portal.WaitFor("Connecté : alice");
        }

        [Fact]
        public void BiometricLoginFillsAndSubmitsAndCancelLeavesTheForm()
        {
            using var phone = OnHome(Phone.WithStored(Stored));
            phone.Do("tap #login");
            // With credentials stored, opening the login form asks for the fingerprint. Cancel
            // must leave the form loaded, and the app link to the same page asks again.
            phone.WaitFor("[fingerprint]");
            phone.Do("answer Cancel");
            Assert.Contains("web view: " + Login, phone.Screen());
            phone.Do("link https://www.portal.example/?login");
            phone.WaitFor("[fingerprint]");
            phone.Do("answer touch");
            // A touch fills in and submits the stored alice/secret. The test passes only once the
            // portal prints an SMS for alice among the lines not yet read.
            _portal.NextSmsCode();
        }

        [Fact]
        public void ChangePasswordCardsDeleteThisEnvironmentsCredentials()
        {
            using var phone = OnHome(Phone.WithStored(Stored));
            phone.Do("link https://www.portal.example/changePW");
            Ready(phone, "https://www.portal.example/changePW");
            phone.Do("tap button[onclick*=deleteCredentialsStored]");
            phone.WaitFor("[alert] Identifiants supprimés");
            Assert.Equal("{\"UserIdKeyTest\":\"bob\",\"PasswordKeyTest\":\"pw\"}", phone.Stored);
        }

        [Fact]
        public void EnvironmentSwitchLoadsChosenHomeAndErrorPageAndIsKept()
        {
            string data;
            using (var phone = OnHome(new Phone()))
            {
                data = phone.Data;
                for (int sheet = 0; sheet < 2; sheet++)
                {
                    for (int tap = 0; tap < 5; tap++)
                    {
                        // Five taps on the logo open the version sheet. The first time it is
                        // cancelled and the view stays on the home page; the second time the test
                        // portal is chosen and the prompt goes away.
                        phone.Do("tap #logo");
                    }
                    phone.WaitFor("[sheet] Version");
                    phone.Do(sheet == 0 ? "answer Annuler" : "answer => TEST (test.portal.example)");
                    Assert.Contains(sheet == 0 ? "web view: " + Home : "prompt: none", phone.Screen());
                }
                phone.Loaded("https://test.portal.example/public/");
                phone.Do("tap #payment");
                phone.Loaded("file:///android_asset/error-test.html");
            }
            // A new phone on the same storage folder is no longer a first launch. It must start on
            // the test portal's home page and show the main page without onboarding.
            using var again = Started(new Phone(data), "https://test.portal.example/public/");
            Assert.Contains("MainPage", again.Screen());
        }

        [Fact]
        public void AppLinkOfSameHostOpensOverHttpsAndOtherHostAlerts()
        {
            using var phone = OnHome(new Phone());
            // A plain http link to the portal's own host loads over https in the view. A link to
            // the other environment's host ends in an Ouvrir avec alert instead.
            phone.Do("link http://www.portal.example/upload");
            phone.Loaded("https://www.portal.example/upload");
            phone.Do("link https://test.portal.example/public/");
            phone.WaitFor("[alert] Ouvrir avec");
        }

        [Fact]
        public void FileUploadSendsThePickedFileAndCancelSendsNone()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "piece.txt");
            // The file holds 7 bytes ("Bonjour" in UTF-8), which the portal must report as 7
            // octets after the upload.
            File.WriteAllText(file, "Bonjour");
            using var phone = OnHome(new Phone());
            phone.Do("tap #upload");
            phone.Loaded("https://www.portal.example/upload");
            phone.Do("tap #file");
            phone.WaitFor("[picker]");
            // An empty answer gives a null result, which the app reports as Canceled. The path
            // answered on the second try is the one picked and sent.
            phone.Do("answer");
            phone.WaitFor("Request : 201, Result : Canceled");
            phone.Do("tap #file");
            phone.WaitFor("[picker]");
            phone.Do("answer " + file);
            phone.WaitFor("Request : 201, Result : Ok");
            phone.Do("tap button[type=submit]");
            _portal.WaitFor("Fichier reçu : piece.txt (7 octets)");
        }

        [Fact]
        public void DownloadOpensPdfInViewerAndAlertsForATypeWithoutViewer()
        {
            using var phone = OnHome(new Phone());
            phone.Do("tap #pdf");
            // The viewer is handed a file under the phone's own storage folder. The .doc type has
            // no viewer, so a dialog names the type instead.
            phone.WaitFor("[viewer] file://" + phone.Data);
            phone.Do("tap #doc");
            phone.WaitFor("[dialog] Impossible d'ouvrir le document: Veuillez installer une application compatible avec la lecture des fichiers DOC (application/msword).");
            // A receiver that the system creates itself has no renderer and ignores the broadcast.
            new HybridWebViewBroadcastReceiver().OnReceive(new Context(), new Intent(DownloadManager.ActionDownloadComplete).PutExtra(DownloadManager.ExtraDownloadId, 1L));
        }

        [Fact]
        public void BackGoesBackInHistoryThenClosesTheApp()
        {
            using var phone = OnHome(new Phone());
            phone.Do("tap #login");
            phone.Loaded(Login);
            phone.Do("back");
            phone.Loaded(Home);
            phone.Do("back");
            phone.WaitFor("[closed]");
            // The first back returns from the login form to the home page in the web view's
            // history. The second, with no history left, closes the app, and the phone process
            // must exit within 10 s.
            Assert.True(phone.Exited(10));
        }
    }
}
